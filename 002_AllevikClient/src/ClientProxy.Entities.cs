using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Photon.Web.Api.Client;
using Photon.Web.Api.Client.Account;
using Allevik.Client.Localization;
using Allevik.Entities;

namespace Allevik.Client
{
    public sealed partial class ClientProxy
    {
        private async Task SealAsyncEx( Action action )
        {
            // The lock is taken and released only when no outer caller in this flow already holds
            // it. Nested calls run under the outer lock instead of waiting on it forever.
            bool hasLock = EntityAccessLock.Value == null;

            try
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value = await EntityAccess.LockAsync().ConfigureAwait( false );
                }

                action();
            }
            finally
            {
                if ( hasLock )
                {
                    // Released only by the call that acquired it. Clearing the value afterwards
                    // lets the next call take the lock again.
                    EntityAccessLock.Value?.Dispose();
                    EntityAccessLock.Value = null;
                }
            }
        }

        private async Task SealAsyncEx( Func<Task> action )
        {
            bool hasLock = EntityAccessLock.Value == null;

            try
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value = await EntityAccess.LockAsync().ConfigureAwait( false );
                }

                await action().ConfigureAwait( false );
            }
            finally
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value?.Dispose();
                    EntityAccessLock.Value = null;
                }
            }
        }

        private async Task<T> SealAsyncEx<T>( Func<Task<T>> action )
        {
            bool hasLock = EntityAccessLock.Value == null;

            try
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value = await EntityAccess.LockAsync().ConfigureAwait( false );
                }

                return await action().ConfigureAwait( false );
            }
            finally
            {
                if ( hasLock )
                {
                    EntityAccessLock.Value?.Dispose();
                    EntityAccessLock.Value = null;
                }
            }
        }

        public async Task MergeUpdatedPeriodsAsync( Guid[] periodIds )
        {
            BusyStatus = Text.CreatingMergePlan;

            try
            {
                Dictionary<Guid, ItemPersonCorrelation<Period>> createOrUpdatePeriods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
                List<Guid> deletePeriods = new List<Guid>();
                HashSet<Guid> startTiming = new HashSet<Guid>();

                // Runs on the thread pool under the entity lock. The enumeration and the edits
                // then cannot interleave with other locked access.
                await Task.Run( async () =>
                    {
                        using ( await EntityAccess.LockAsync().ConfigureAwait( false ) )
                        {
                            // Identifiers are filtered in slices of at most 65536, so each filter
                            // stays bounded. Each slice is merged on its own, and one failing
                            // slice does not stop the others.
                            foreach ( Guid[] periodIdArray in periodIds.BatchCopy( 65536 ) )
                            {
                                PeriodFilter filter = new PeriodFilter
                                {
                                    IsDeleted = false,
                                    Identity = new IdentityFilter
                                    {
                                        Identifiers = periodIdArray
                                    }
                                };

                                ApplyModeFilter( filter );

                                // Works on deep copies so the live entities stay untouched until
                                // the change set is applied. Only the subordinates below are
                                // edited in place.
                                Period[] mergedPeriods = SerializerExtensions.DeepClone( Periods.Entities.Where( p => filter.IsMatch( this, p ) ).ToArray() );

                                try
                                {
                                    PeriodDescriptor[] descriptors =  await Model.GetPeriodDescriptorsAsync( mergedPeriods ).ConfigureAwait( false );

                                    foreach ( Period mergedPeriod in mergedPeriods )
                                    {
                                        // First throws InvalidOperationException when the model
                                        // returned no descriptor for a period. That is the case
                                        // the catch below treats as a model change.
                                        PeriodDescriptor descriptor = descriptors.First( d => d.Identifier == mergedPeriod.Identifier );

                                        // Matches another period with the same start and end, both
                                        // resolved against the descriptor times. SingleOrDefault
                                        // throws InvalidOperationException when two periods match,
                                        // so the rest of that batch lands in the catch below and
                                        // is skipped.
                                        Period existingPeriod = Periods.Entities.SingleOrDefault( p => p.Identifier != descriptor.Identifier && p.GetStartTime( descriptor.StartTime ).Equals(
                                            mergedPeriod.GetStartTime( descriptor.StartTime ) ) && p.GetEndTime( descriptor.EndTime ).Equals( mergedPeriod.GetEndTime( descriptor.EndTime ) ) );

                                        if ( existingPeriod != null )
                                        {
                                            if ( existingPeriod.OriginPerson != null )
                                            {
                                                mergedPeriod.OriginPerson = existingPeriod.OriginPerson;
                                            }

                                            foreach ( PeriodAttribute equivalenceAttribute in existingPeriod.PeriodAttributes.Where( a => a.IsEquivalence ) )
                                            {
                                                AttributeCorrelation<EnumerationValue>[] correlations = mergedPeriod.PeriodAttributes
                                                    .Where( a => a.Attribute == equivalenceAttribute.Attribute )
                                                    .Select( a => new AttributeCorrelation<EnumerationValue>( a, false, new AttributeValueLanguageOptions( a.IsMultiLanguage, false ), a.Value ) ).ToArray();

                                                equivalenceAttribute.Replace( correlations, Model );
                                            }

                                            // The merged period takes over the existing
                                            // identifier. The entry in createOrUpdatePeriods
                                            // therefore updates the existing record in place.
                                            mergedPeriod.Identifier = existingPeriod.Identifier;

                                            if ( mergedPeriod.OriginPeriod == mergedPeriod.Identifier )
                                            {
                                                // No period can reference itself as an origin
                                                mergedPeriod.OriginPeriod = null;
                                            }

                                            // Non-deleted periods that pointed at the existing
                                            // period lose that origin. Each one is then sent as an
                                            // update of its own.
                                            foreach ( Period subordinate in Periods.Entities.Where( p => p.IsDeleted == false && p.OriginPeriod == existingPeriod.Identifier ) )
                                            {
                                                subordinate.OriginPeriod = null;
                                                createOrUpdatePeriods[subordinate.Identifier] = GetCorrelation( subordinate );
                                            }

                                            // A period that keeps an existing identifier must not
                                            // also start timing. An earlier batch may have added
                                            // that identifier.
                                            startTiming.Remove( mergedPeriod.Identifier );
                                            // Keyed by identifier, so a later write for the same
                                            // period replaces the earlier one instead of adding a
                                            // duplicate.
                                            createOrUpdatePeriods[mergedPeriod.Identifier] = GetCorrelation( mergedPeriod );

                                            deletePeriods.Add( existingPeriod.Identifier );
                                            mergedPeriods.Single( p => p.Identifier == existingPeriod.Identifier ).IsDeleted = true;
                                        }
                                        else
                                        {
                                            // Periods without a twin are created or updated as
                                            // they are and also start timing.
                                            startTiming.Add( mergedPeriod.Identifier );
                                            createOrUpdatePeriods[mergedPeriod.Identifier] = GetCorrelation( mergedPeriod );
                                        }
                                    }
                                }
                                catch ( InvalidOperationException )
                                {
                                    // Skip merging the period since the model changed while loading the descriptors
                                }
                                catch ( Exception e )
                                {
                                    // Any other failure is logged, and only the current slice is
                                    // dropped. The merge continues with the next slice.
                                    Log.Error( e.ToString() );
                                }
                            }
                        }
                    } )
                    .ConfigureAwait( false );

                // The planning status is cleared before the progress display takes over. The
                // finally block also clears it when an exception is thrown.
                BusyStatus = null;

                // Creates, deletes and timing starts are applied together as one change set.
                await ShowChangeSetProgressAsync( new ChangeSet( createOrUpdatePeriods: createOrUpdatePeriods, deletePeriods: deletePeriods, startTiming: startTiming ), Text.ApplyingMerge ).ConfigureAwait( false );
            }
            finally
            {
                BusyStatus = null;
            }
        }
    }
}
