/*
 * Sets up a new database from a chosen template. Each template method builds attributes,
 * enumeration values, items and time periods in local dictionaries. It applies them to the client
 * proxy as one ChangeSet, then asks the proxy for saved views and graph configurations that filter
 * on the ids it just generated. The Initializers property finds the template methods by reflection
 * through DatabaseInitializerAttribute and keys them by localized display name, so a caller can
 * list them and invoke one by name. TeamAsync and OnlyTeamAsync carry no attribute, so they are
 * reached only by direct call, and they decide at run time whether to add the supervisor views.
 */
using Nito.AsyncEx;
using Allevik;
using Allevik.Client.Localization;
using Allevik.Client.Reports;
using Allevik.Client.Views;
using Allevik.Client.Views.Entities;
using Allevik.Entities;
using Allevik.Transport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Allevik.Client
{
	/// <summary>
	/// Static helpers only; the one piece of shared state is the cached initializer map below.
	/// </summary>
	public static class DatabaseInitializers
	{
		/// <summary>
		/// Null until the first read of Initializers, then reused for the life of the process.
		/// </summary>
		private static Dictionary<String, MethodInfo> _Initializers;
		/// <summary>
		/// Guards the lazy build of _Initializers.
		/// </summary>
		private static Object InitializersLock = new Object();

		/// <summary>
		/// Maps each template's localized name to the MethodInfo that runs it.
		/// </summary>
		public static Dictionary<String, MethodInfo> Initializers
		{
			get
			{
				// Taking the lock before the null check means concurrent first reads build the map
				// only once; later reads still take the lock but find it set.
				lock (DatabaseInitializers.InitializersLock)
				{
					if (DatabaseInitializers._Initializers is null)
					{
						// Takes the public static methods of this class and keeps those carrying
						// DatabaseInitializerAttribute. It sorts them by Ordinal, then
						// ResourceKey, and keys each by the string ResourceManager returns for its
						// ResourceKey. StandardAsync (ordinal 1) sorts ahead of StudentAsync
						// (Int32.MaxValue). ToDictionary throws if two keys localize to the same
						// text. ResourceManager.GetString returns null for a missing key, which
						// ToDictionary also rejects.
						DatabaseInitializers._Initializers = typeof(DatabaseInitializers).GetRuntimeMethods().Where(m => m.IsPublic && m.IsStatic).Select(m => new { Method = m, InitializerAttribute = m.GetCustomAttribute<DatabaseInitializerAttribute>() }).Where(md => md.InitializerAttribute is object).OrderBy(md => md.InitializerAttribute.Ordinal).ThenBy(md => md.InitializerAttribute.ResourceKey).ToDictionary(md => Localization.Text.ResourceManager.GetString(md.InitializerAttribute.ResourceKey), md => md.Method);
					}
				}

				// Returned outside the lock: every caller gets the same cached dictionary
				// instance, not a copy.
				return DatabaseInitializers._Initializers;
			}
		}

		/// <summary>
		/// The resource key gives the display name in Initializers; ordinal 1 sorts this template
		/// first.
		/// </summary>
		[DatabaseInitializer("DatabaseInitializerStandard", 1)]
		public static async Task StandardAsync(IClientProxy clientProxy, Boolean includeSampleData)
		{
			// These collections become the single ChangeSet below. Each entity is keyed by a Guid
			// made here so the views created afterwards can refer to it.
			var attributes = new Dictionary<Guid, Allevik.Entities.Attribute>();
			// Keyed by attribute and item together; the value is the Guid of the chosen
			// enumeration value, boxed as Object.
			var attributeObjects = new Dictionary<AttributeObjectCompositeKey, Object>();
			var enumerationValues = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>();
			var items = new Dictionary<Guid, Item>();
			var periods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
			// Receives the ids of periods the change set asks to start timing.
			var periodsToStartTiming = new List<Guid>();

			// The priority attribute always gets three values, Low, Medium and High, whether or
			// not sample data is requested. The High id is reused by the high-priority interest
			// view near the end.
			var priorityAttributeId = Guid.NewGuid();
			attributes.Add(priorityAttributeId, new Allevik.Entities.Attribute(Allevik.Client.Localization.Text.DatabaseInitializerStandardPriority, null, true));
			var priorityAttributeValueLowId = Guid.NewGuid();
			enumerationValues.Add(priorityAttributeValueLowId, new AttributeCorrelation<EnumerationValue>(priorityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStandardPriorityLow)));
			var priorityAttributeValueMediumId = Guid.NewGuid();
			enumerationValues.Add(priorityAttributeValueMediumId, new AttributeCorrelation<EnumerationValue>(priorityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStandardPriorityMedium)));
			var priorityAttributeValueHighId = Guid.NewGuid();
			enumerationValues.Add(priorityAttributeValueHighId, new AttributeCorrelation<EnumerationValue>(priorityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStandardPriorityHigh)));

			// Sample data adds two items, both tagged Low, each with one period for the proxy's
			// current person.
			if (includeSampleData)
			{
				var unblockGrindstoneItemId = Guid.NewGuid();
				items.Add(unblockGrindstoneItemId, new Item(Allevik.Client.Localization.Text.DatabaseInitializerStandardPriorityInstallingGrindstone));
				attributeObjects.Add(new AttributeObjectCompositeKey(priorityAttributeId, unblockGrindstoneItemId), priorityAttributeValueLowId);
				// Current UTC time passed through ApplyGranularity with
				// TemporalGranularity.Second; both sample periods are built from this one value.
				var now = DateTime.UtcNow.ApplyGranularity(TemporalGranularity.Second);
				var unblockGrindstonePeriodId = Guid.NewGuid();
				// The two Period arguments differ by 30 seconds, now first and now minus 30
				// seconds second, the same later-first order used throughout this file.
				periods.Add(unblockGrindstonePeriodId, new ItemPersonCorrelation<Period>(unblockGrindstoneItemId, clientProxy.PersonId, new Period(now, now.AddSeconds(-30))));

				var cleanGrindstoneCorrelationId = Guid.NewGuid();
				items.Add(cleanGrindstoneCorrelationId, new Item(Allevik.Client.Localization.Text.DatabaseInitializerStandardPriorityUsingGrindstone));
				attributeObjects.Add(new AttributeObjectCompositeKey(priorityAttributeId, cleanGrindstoneCorrelationId), priorityAttributeValueLowId);
				var cleanGrindstonePeriodId = Guid.NewGuid();
				// Both Period arguments are the same instant.
				periods.Add(cleanGrindstonePeriodId, new ItemPersonCorrelation<Period>(cleanGrindstoneCorrelationId, clientProxy.PersonId, new Period(now, now)));
				// Only this period's id is queued in periodsToStartTiming.
				periodsToStartTiming.Add(cleanGrindstonePeriodId);
			}

			// Arguments are positional. Attributes, attribute objects, enumeration values, items,
			// periods and periodsToStartTiming fill their slots, and every other slot is null.
			// Without sample data the item, attribute-object and period collections are passed
			// empty, not null.
			var changeSet = new ChangeSet(attributes, attributeObjects, enumerationValues, null, items, null, periods, null, null, null, null, null, null, null, periodsToStartTiming, null);
			// This await finishes before any view is created, so the changes are applied by the
			// time later filters name the priority attribute and its values.
			await clientProxy.ChangeApplicationListener.ApplyChangesAsync(changeSet).ConfigureAwait(false);

			// The person-based views come from the shared helper, which takes nothing from this
			// template.
			await CreateCommonViewsAsync(clientProxy).ConfigureAwait(false);

			// Lists the three priority values by filtering enumeration values on the priority
			// attribute id.
			await CreateEnumerationValueView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStandardPriorities, priorityAttributeId).ConfigureAwait(false);

			// A monitored interest view with two filters: IsComplete equal to false, and the
			// item's priority value equal to High through ApplyEnumeratedAttributeValueFilters.
			// Column 0 is sorted ascending.
			await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Allevik.Client.Localization.Text.DatabaseInitializerStandardHighPriority, Monitor = true, SortColumnIndex = 0, SortDescending = false }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>("IsComplete", FilterOperation.EqualTo, false), new Filter<IViewInterest>("ItemEnumeratedAttributeValues", FilterOperation.ApplyEnumeratedAttributeValueFilters, new[] { new AttributeValueFilter(priorityAttributeId, FilterOperation.EqualTo, priorityAttributeValueHighId) }) }, null)).ConfigureAwait(false);

			// Synchronous, and the last step of this template.
			CreateCommonBindableGraphConfigurations(clientProxy);
		}

		/// <summary>
		/// Ordinal Int32.MaxValue sorts this template after any template with a smaller ordinal in
		/// Initializers.
		/// </summary>
		[DatabaseInitializer("DatabaseInitializerStudent", Int32.MaxValue)]
		public static async Task StudentAsync(IClientProxy clientProxy, Boolean includeSampleData)
		{
			var attributes = new Dictionary<Guid, Allevik.Entities.Attribute>();
			var attributeObjects = new Dictionary<AttributeObjectCompositeKey, Object>();
			var enumerationValues = new Dictionary<Guid, AttributeCorrelation<EnumerationValue>>();
			var items = new Dictionary<Guid, Item>();
			var periods = new Dictionary<Guid, ItemPersonCorrelation<Period>>();
			var periodsToStartTiming = new List<Guid>();

			// The six activity values are always created; only the class values below depend on
			// includeSampleData.
			var activityAttributeId = Guid.NewGuid();
			attributes.Add(activityAttributeId, new Allevik.Entities.Attribute(Allevik.Client.Localization.Text.DatabaseInitializerStudentActivity, null, true));
			var activityAttributeValueLectureId = Guid.NewGuid();
			enumerationValues.Add(activityAttributeValueLectureId, new AttributeCorrelation<EnumerationValue>(activityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLecture)));
			var activityAttributeValueLabId = Guid.NewGuid();
			enumerationValues.Add(activityAttributeValueLabId, new AttributeCorrelation<EnumerationValue>(activityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLab)));
			var activityAttributeValueHomeworkId = Guid.NewGuid();
			enumerationValues.Add(activityAttributeValueHomeworkId, new AttributeCorrelation<EnumerationValue>(activityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityHomework)));
			var activityAttributeValueStudyingId = Guid.NewGuid();
			enumerationValues.Add(activityAttributeValueStudyingId, new AttributeCorrelation<EnumerationValue>(activityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityStudying)));
			var activityAttributeValueReadingId = Guid.NewGuid();
			enumerationValues.Add(activityAttributeValueReadingId, new AttributeCorrelation<EnumerationValue>(activityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityReading)));
			var activityAttributeValueExamId = Guid.NewGuid();
			enumerationValues.Add(activityAttributeValueExamId, new AttributeCorrelation<EnumerationValue>(activityAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityExam)));

			// The class attribute itself exists in both cases; without sample data it has no
			// values.
			var classAttributeId = Guid.NewGuid();
			attributes.Add(classAttributeId, new Allevik.Entities.Attribute(Allevik.Client.Localization.Text.DatabaseInitializerStudentClass, null, true));
			// Class value ids stay Guid.Empty without sample data. They are read only inside the
			// two includeSampleData branches, so the empty value never reaches a change set or a
			// view.
			var classAttributeValueCalculusId = Guid.Empty;
			var classAttributeValuePhysicsId = Guid.Empty;
			var classAttributeValueLiteratureId = Guid.Empty;
			var classAttributeValueWorldGeographyId = Guid.Empty;
			var classAttributeValueComputerScienceId = Guid.Empty;
			// Creates the five class values, fifteen items tagged with class and activity, and
			// random periods across them.
			if (includeSampleData)
			{
				classAttributeValueCalculusId = Guid.NewGuid();
				enumerationValues.Add(classAttributeValueCalculusId, new AttributeCorrelation<EnumerationValue>(classAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentClassCalculus)));
				classAttributeValuePhysicsId = Guid.NewGuid();
				enumerationValues.Add(classAttributeValuePhysicsId, new AttributeCorrelation<EnumerationValue>(classAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentClassPhysics)));
				classAttributeValueLiteratureId = Guid.NewGuid();
				enumerationValues.Add(classAttributeValueLiteratureId, new AttributeCorrelation<EnumerationValue>(classAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentClassLiterature)));
				classAttributeValueWorldGeographyId = Guid.NewGuid();
				enumerationValues.Add(classAttributeValueWorldGeographyId, new AttributeCorrelation<EnumerationValue>(classAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentClassWorldGeography)));
				classAttributeValueComputerScienceId = Guid.NewGuid();
				enumerationValues.Add(classAttributeValueComputerScienceId, new AttributeCorrelation<EnumerationValue>(classAttributeId, new EnumerationValue(Allevik.Client.Localization.Text.DatabaseInitializerStudentClassComputerScience)));

				// Each of the five classes gets three items, fifteen in all: a lecture, one
				// class-specific activity (homework, reading, studying or lab) and an exam. Each
				// item gets two attribute objects, one for its class and one for its activity, so
				// attributeObjects ends with thirty entries. Names come from formatting
				// DatabaseInitializerStudentItem with the class text and the activity text as its
				// two arguments.
				var calculusLectureItemId = Guid.NewGuid();
				items.Add(calculusLectureItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassCalculus, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLecture)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, calculusLectureItemId), classAttributeValueCalculusId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, calculusLectureItemId), activityAttributeValueLectureId);
				var calculusHomeworkItemId = Guid.NewGuid();
				items.Add(calculusHomeworkItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassCalculus, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityHomework)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, calculusHomeworkItemId), classAttributeValueCalculusId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, calculusHomeworkItemId), activityAttributeValueHomeworkId);
				var calculusExamItemId = Guid.NewGuid();
				items.Add(calculusExamItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassCalculus, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityExam)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, calculusExamItemId), classAttributeValueCalculusId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, calculusExamItemId), activityAttributeValueExamId);

				var physicsLectureItemId = Guid.NewGuid();
				items.Add(physicsLectureItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassPhysics, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLecture)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, physicsLectureItemId), classAttributeValuePhysicsId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, physicsLectureItemId), activityAttributeValueLectureId);
				var physicsHomeworkItemId = Guid.NewGuid();
				items.Add(physicsHomeworkItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassPhysics, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityHomework)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, physicsHomeworkItemId), classAttributeValuePhysicsId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, physicsHomeworkItemId), activityAttributeValueHomeworkId);
				var physicsExamItemId = Guid.NewGuid();
				items.Add(physicsExamItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassPhysics, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityExam)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, physicsExamItemId), classAttributeValuePhysicsId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, physicsExamItemId), activityAttributeValueExamId);

				var literatureLectureItemId = Guid.NewGuid();
				items.Add(literatureLectureItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassLiterature, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLecture)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, literatureLectureItemId), classAttributeValueLiteratureId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, literatureLectureItemId), activityAttributeValueLectureId);
				var literatureReadingItemId = Guid.NewGuid();
				items.Add(literatureReadingItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassLiterature, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityReading)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, literatureReadingItemId), classAttributeValueLiteratureId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, literatureReadingItemId), activityAttributeValueReadingId);
				var literatureExamItemId = Guid.NewGuid();
				items.Add(literatureExamItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassLiterature, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityExam)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, literatureExamItemId), classAttributeValueLiteratureId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, literatureExamItemId), activityAttributeValueExamId);

				var geographyLectureItemId = Guid.NewGuid();
				items.Add(geographyLectureItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassWorldGeography, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLecture)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, geographyLectureItemId), classAttributeValueWorldGeographyId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, geographyLectureItemId), activityAttributeValueLectureId);
				var geographyStudyingItemId = Guid.NewGuid();
				items.Add(geographyStudyingItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassWorldGeography, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityStudying)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, geographyStudyingItemId), classAttributeValueWorldGeographyId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, geographyStudyingItemId), activityAttributeValueStudyingId);
				var geographyExamItemId = Guid.NewGuid();
				items.Add(geographyExamItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassWorldGeography, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityExam)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, geographyExamItemId), classAttributeValueWorldGeographyId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, geographyExamItemId), activityAttributeValueExamId);

				var computerScienceLectureItemId = Guid.NewGuid();
				items.Add(computerScienceLectureItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassComputerScience, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLecture)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, computerScienceLectureItemId), classAttributeValueComputerScienceId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, computerScienceLectureItemId), activityAttributeValueLectureId);
				var computerScienceLabItemId = Guid.NewGuid();
				items.Add(computerScienceLabItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassComputerScience, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityLab)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, computerScienceLabItemId), classAttributeValueComputerScienceId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, computerScienceLabItemId), activityAttributeValueLabId);
				var computerScienceExamItemId = Guid.NewGuid();
				items.Add(computerScienceExamItemId, new Item(String.Format(Allevik.Client.Localization.Text.DatabaseInitializerStudentItem, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassComputerScience, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivityExam)));
				attributeObjects.Add(new AttributeObjectCompositeKey(classAttributeId, computerScienceExamItemId), classAttributeValueComputerScienceId);
				attributeObjects.Add(new AttributeObjectCompositeKey(activityAttributeId, computerScienceExamItemId), activityAttributeValueExamId);

				// Local time, not UTC; GenerateRandomPeriods builds local wall-clock times from
				// this and converts them to UTC at the end.
				var today = DateTime.Now;
				var thisMonth = new DateTime(today.Year, today.Month, 1);
				// With today in month M, beginning is the 1st of month M minus 3. The end date
				// passed below is the last day of month M minus 1, so the three full months before
				// the current one get periods and the current month gets none. The remaining
				// arguments are Monday to Friday, 08:00 to 18:00, five-minute blocks and at most
				// 30 blocks per period, over all fifteen item ids.
				var beginning = thisMonth.AddMonths(-3);
				// This replaces the empty periods dictionary. periodsToStartTiming stays empty in this
				// template.
				periods = GenerateRandomPeriods(clientProxy.PersonId, items.Keys.ToArray(), beginning, beginning.AddMonths(3).AddDays(-1), new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }, TimeSpan.FromHours(8), TimeSpan.FromHours(18), TimeSpan.FromMinutes(5), 30);
			}

			// Same ChangeSet shape as in StandardAsync; here periodsToStartTiming is always empty.
			var changeSet = new ChangeSet(attributes, attributeObjects, enumerationValues, null, items, null, periods, null, null, null, null, null, null, null, periodsToStartTiming, null);
			await clientProxy.ChangeApplicationListener.ApplyChangesAsync(changeSet).ConfigureAwait(false);

			// Views are created only after the awaited change set has been applied, as in
			// StandardAsync.
			await CreateCommonViewsAsync(clientProxy).ConfigureAwait(false);

			await CreateEnumerationValueView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStudentActivities, activityAttributeId).ConfigureAwait(false);
			// Created even without sample data, when the class attribute has no values to list.
			await CreateEnumerationValueView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStudentClasses, classAttributeId).ConfigureAwait(false);

			CreateCommonBindableGraphConfigurations(clientProxy);

			// Each per-class item view needs a class value id, and those are set only on this
			// path.
			if (includeSampleData)
			{
				await CreateEnumerationValueItemView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassCalculus, classAttributeId, classAttributeValueCalculusId).ConfigureAwait(false);
				await CreateEnumerationValueItemView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassPhysics, classAttributeId, classAttributeValuePhysicsId).ConfigureAwait(false);
				await CreateEnumerationValueItemView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassLiterature, classAttributeId, classAttributeValueLiteratureId).ConfigureAwait(false);
				await CreateEnumerationValueItemView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassWorldGeography, classAttributeId, classAttributeValueWorldGeographyId).ConfigureAwait(false);
				await CreateEnumerationValueItemView(clientProxy, Allevik.Client.Localization.Text.DatabaseInitializerStudentClassComputerScience, classAttributeId, classAttributeValueComputerScienceId).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Creates an enumeration value view whose filter keeps values with AttributeId equal to
		/// attributeId, sorted on column 0 ascending. Both templates use it for their attribute
		/// value lists.
		/// </summary>
		internal static async Task CreateEnumerationValueView(IClientProxy clientProxy, String viewName, Guid attributeId)
		{
			await clientProxy.CreateEnumerationValueViewAsync(new ViewBaseSettings { Name = viewName, SortColumnIndex = 0, SortDescending = false }, new PredicateDefinition<IViewEnumerationValue>(new[] { new Filter<IViewEnumerationValue>("AttributeId", FilterOperation.EqualTo, attributeId) }, null)).ConfigureAwait(false);
		}

		/// <summary>
		/// Creates an item view keeping items whose enumerated value for attributeId equals
		/// enumerationValueId, through ApplyEnumeratedAttributeValueFilters. StudentAsync makes one
		/// per class.
		/// </summary>
		private async static Task CreateEnumerationValueItemView(IClientProxy clientProxy, String viewName, Guid attributeId, Guid enumerationValueId)
		{
			await clientProxy.CreateItemViewAsync(new ViewBaseSettings { Name = viewName, SortColumnIndex = 0, SortDescending = false }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>("ItemEnumeratedAttributeValues", FilterOperation.ApplyEnumeratedAttributeValueFilters, new[] { new AttributeValueFilter(attributeId, FilterOperation.EqualTo, enumerationValueId) }) }, null)).ConfigureAwait(false);
		}

		/// <summary>
		/// Lays out back-to-back periods for personId on each listed weekday from dateFrom to
		/// dateTo, between timeOfDayFrom and timeOfDayTo. Each period is a whole number of
		/// minimumBlock steps long and sits on a random item different from the one before it. Keys
		/// are fresh Guids, and the times are converted to UTC before returning.
		/// </summary>
		private static Dictionary<Guid, ItemPersonCorrelation<Period>> GenerateRandomPeriods(Guid personId, Guid[] itemIds, DateTime dateFrom, DateTime dateTo, DayOfWeek[] daysOfWeek, TimeSpan timeOfDayFrom, TimeSpan timeOfDayTo, TimeSpan minimumBlock, Int32 maximumBlocks)
		{
			// A new unseeded Random, so each call gives a different layout.
			var rnd = new Random();
			// Picks a random item id, redrawing while it equals previousId, so consecutive periods
			// never share an item. The first call passes Guid.Empty, which lets any of the
			// Guid.NewGuid item ids through.
			Guid getNextItemId(Guid previousId)
			{
				var value = itemIds[rnd.Next(itemIds.Length)];
				while (value == previousId)
					value = itemIds[rnd.Next(itemIds.Length)];

				return value;
			}

			// Starts at timeOfDayFrom on dateFrom, then steps forward a day at a time until the
			// weekday is in daysOfWeek; with Monday to Friday, a Saturday start moves to Monday.
			var currentDateTime = dateFrom + timeOfDayFrom;
			while (!daysOfWeek.Contains(currentDateTime.DayOfWeek))
				currentDateTime = currentDateTime.AddDays(1);

			// The first period is one minimumBlock long, with the later time passed first as in
			// every Period here.
			var currentPeriod = new ItemPersonCorrelation<Period>(getNextItemId(Guid.Empty), personId, new Period(currentDateTime + minimumBlock, currentDateTime));
			var result = new Dictionary<Guid, ItemPersonCorrelation<Period>> { { Guid.NewGuid(), currentPeriod } };

			// A countdown that caps how long a period grows. Each extension uses up one, and at 1
			// rnd.Next(1) returns 0, which forces a new period. With maximumBlocks 30 it starts at
			// 29, so a period gets at most 28 extensions after its first block: 29 blocks, or 145
			// minutes with five-minute blocks.
			var blocks = maximumBlocks - 1;
			// Runs until the current period ends at timeOfDayTo on dateTo or later; the day
			// rollover below usually ends it first through break.
			while (currentPeriod.CorrelatedEntity.End < dateTo + timeOfDayTo)
			{
				// rnd.Next(blocks) is 0 with chance 1/blocks, so a switch gets likelier as the
				// period grows: 1 in 29 right after a new start, 1 in 2 when blocks is 2.
				var i = rnd.Next(blocks);
				if (i is 0)
				{
					// The next period starts exactly where the current one ends, one block long
					// and on a different item, so a day's periods follow each other with no gap.
					currentPeriod = new ItemPersonCorrelation<Period>(getNextItemId(currentPeriod.ItemId), personId, new Period(currentPeriod.CorrelatedEntity.End + minimumBlock, currentPeriod.CorrelatedEntity.End));
					result.Add(Guid.NewGuid(), currentPeriod);
					blocks = maximumBlocks - 1;
				}
				else
				{
					// Extends the current period by one block and uses up one count.
					currentPeriod.CorrelatedEntity.End += minimumBlock;
					blocks--;
				}

				// Every day starts at timeOfDayFrom and moves in whole minimumBlock steps. With
				// the student arguments, ten hours is 120 five-minute blocks, so the end lands
				// exactly on 18:00 and the day closes there.
				if (currentPeriod.CorrelatedEntity.End.TimeOfDay >= timeOfDayTo)
				{
					// Finds the next listed weekday after the end's date; a Friday end moves to
					// the following Monday.
					var tempDateTime = currentPeriod.CorrelatedEntity.End.Date.AddDays(1);
					while (!daysOfWeek.Contains(tempDateTime.DayOfWeek))
						tempDateTime = tempDateTime.AddDays(1);
					// With the student arguments dateTo is at midnight, like tempDateTime here.
					// The last day of the range is therefore still filled, and the first listed
					// day past it stops generation.
					if (tempDateTime > dateTo)
						break;

					// The new day's first period starts at timeOfDayFrom, and the block countdown
					// restarts.
					tempDateTime += timeOfDayFrom;
					currentPeriod = new ItemPersonCorrelation<Period>(getNextItemId(currentPeriod.ItemId), personId, new Period(tempDateTime + minimumBlock, tempDateTime));
					result.Add(Guid.NewGuid(), currentPeriod);
					blocks = maximumBlocks - 1;
				}
			}

			// The times were built as local wall-clock values. ToUniversalTime treats the
			// Unspecified kind that comes from new DateTime(year, month, 1) as local, so 08:00
			// local is stored as its UTC equivalent.
			foreach (var item in result.Values)
			{
				var period = item.CorrelatedEntity;
				period.End = period.End.ToUniversalTime();
				period.Start = period.Start.ToUniversalTime();
			}

			return result;
		}

		/// <summary>
		/// Moves the columns named in propertyNames, in that order, to the front of the view, makes
		/// them visible and hides every column after them. With three names on a ten-column view,
		/// indices 0 to 2 end up visible and 3 to 9 hidden.
		/// </summary>
		private static void ArrangeViewColumns(IViewBase view, params String[] propertyNames)
		{
			// Holds the view's column lock for the whole rearrangement. Callers that already hold
			// it can still enter, because a C# lock is reentrant on the same thread.
			lock (view.ViewColumnsLock)
			{
				for (var i = 0; i < propertyNames.Length; i++)
				{
					// Looked up on every pass, because earlier moves can shift where a column
					// sits.
					var currentIndex = view.ViewColumns.IndexOf(vc => vc.Property.Name == propertyNames[i]);
					if (currentIndex != i)
						view.MoveColumn(currentIndex, i);

					// Set by index after the move, so it applies to the column now at position i.
					view.ViewColumns[i].IsVisible = true;
				}

				// Starts right after the named columns, so every column not named is hidden,
				// whatever its earlier state.
				for (var i = propertyNames.Length; i < view.ViewColumns.Count; i++)
					view.ViewColumns[i].IsVisible = false;
			}
		}

		/// <summary>
		/// Creates the views every full template gets: an attribute view, an item view, four period
		/// views of the current person's time, and four monitored item views of the current
		/// person's incomplete items. Each view's columns and sort are set after the proxy returns
		/// it.
		/// </summary>
		internal static async Task CreateCommonViewsAsync(IClientProxy clientProxy)
		{
			// These two names are literal strings, while the other views here take localized text.
			await clientProxy.CreateAttributeViewAsync(new ViewBaseSettings { Name = "Properties" }).ConfigureAwait(false);
			await clientProxy.CreateItemViewAsync(new ViewBaseSettings { Name = "Work Items", SortColumnIndex = 0, SortDescending = false }).ConfigureAwait(false);

			// All of the current person's periods. The next three add CalendarDaysSinceEnd,
			// CalendarWeeksSinceEnd or CalendarMonthsSinceEnd equal to 0 to narrow to the current
			// day, week or month.
			var myPeriodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyPeriods }, new PredicateDefinition<IViewPeriod>(new[] { new Filter<IViewPeriod>(nameof(IViewPeriod.PersonId), FilterOperation.EqualTo, clientProxy.PersonId) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(myPeriodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			// Index 1 is where ArrangeViewColumns just put Start, so the newest periods come
			// first.
			myPeriodView.SortColumnIndex = 1;
			myPeriodView.SortDescending = true;

			myPeriodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyDay }, new PredicateDefinition<IViewPeriod>(new[] { new Filter<IViewPeriod>(nameof(IViewPeriod.PersonId), FilterOperation.EqualTo, clientProxy.PersonId), new Filter<IViewPeriod>(nameof(IViewPeriod.CalendarDaysSinceEnd), FilterOperation.EqualTo, 0) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(myPeriodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			myPeriodView.SortColumnIndex = 1;
			myPeriodView.SortDescending = true;

			myPeriodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyWeek }, new PredicateDefinition<IViewPeriod>(new[] { new Filter<IViewPeriod>(nameof(IViewPeriod.PersonId), FilterOperation.EqualTo, clientProxy.PersonId), new Filter<IViewPeriod>(nameof(IViewPeriod.CalendarWeeksSinceEnd), FilterOperation.EqualTo, 0) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(myPeriodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			myPeriodView.SortColumnIndex = 1;
			myPeriodView.SortDescending = true;

			myPeriodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyMonth }, new PredicateDefinition<IViewPeriod>(new[] { new Filter<IViewPeriod>(nameof(IViewPeriod.PersonId), FilterOperation.EqualTo, clientProxy.PersonId), new Filter<IViewPeriod>(nameof(IViewPeriod.CalendarMonthsSinceEnd), FilterOperation.EqualTo, 0) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(myPeriodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			myPeriodView.SortColumnIndex = 1;
			myPeriodView.SortDescending = true;

			// Incomplete, not overdue and due within four days: an item due in three days is kept,
			// one due in five is not.
			var myItemView = await clientProxy.CreateItemViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyDueSoon, Monitor = true }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.MyIsComplete), FilterOperation.EqualTo, false), new Filter<IViewItem>(nameof(IViewItem.MyIsOverdue), FilterOperation.EqualTo, false), new Filter<IViewItem>(nameof(IViewItem.MyTimeUntilDue), FilterOperation.LessThanOrEqualTo, TimeSpan.FromDays(4)) }, null)).ConfigureAwait(false);
			// Holding the column lock across arrangement and widths means no other holder of the
			// lock sees the columns between the two steps; ArrangeViewColumns re-enters the same
			// lock.
			lock (myItemView.ViewColumnsLock)
			{
				ArrangeViewColumns(myItemView, nameof(IViewItem.Name), nameof(IViewItem.MyDue), nameof(IViewItem.MyTotalPeriodDuration));
				// Widths follow the arranged order: the name column 150, the other two 100.
				myItemView.ViewColumns[0].Width = 150;
				myItemView.ViewColumns[1].Width = 100;
				myItemView.ViewColumns[2].Width = 100;
			}
			// Index 1 is MyDue after arrangement, ascending, so the earliest due date is first.
			myItemView.SortColumnIndex = 1;
			myItemView.SortDescending = false;

			// Keeps an estimate ratio above 0.8 and at most 1.0. The over-estimate view below
			// takes ratios above 1.0, so 1.0 lands here, 1.05 lands there, and no item matches
			// both.
			myItemView = await clientProxy.CreateItemViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyEstimateNear, Monitor = true }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.MyIsComplete), FilterOperation.EqualTo, false), new Filter<IViewItem>(nameof(IViewItem.MyEstimateRatio), FilterOperation.GreaterThan, 0.8), new Filter<IViewItem>(nameof(IViewItem.MyEstimateRatio), FilterOperation.LessThanOrEqualTo, 1.0) }, null)).ConfigureAwait(false);
			lock (myItemView.ViewColumnsLock)
			{
				ArrangeViewColumns(myItemView, nameof(IViewItem.Name), nameof(IViewItem.MyEstimate), nameof(IViewItem.MyTotalPeriodDuration));
				myItemView.ViewColumns[0].Width = 150;
				myItemView.ViewColumns[1].Width = 100;
				myItemView.ViewColumns[2].Width = 100;
			}
			// Index 0 is Name, so this view sorts alphabetically.
			myItemView.SortColumnIndex = 0;
			myItemView.SortDescending = false;

			// Incomplete and overdue; the same columns and sort as the due-soon view.
			myItemView = await clientProxy.CreateItemViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyOverdue, Monitor = true }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.MyIsComplete), FilterOperation.EqualTo, false), new Filter<IViewItem>(nameof(IViewItem.MyIsOverdue), FilterOperation.EqualTo, true) }, null)).ConfigureAwait(false);
			lock (myItemView.ViewColumnsLock)
			{
				ArrangeViewColumns(myItemView, nameof(IViewItem.Name), nameof(IViewItem.MyDue), nameof(IViewItem.MyTotalPeriodDuration));
				myItemView.ViewColumns[0].Width = 150;
				myItemView.ViewColumns[1].Width = 100;
				myItemView.ViewColumns[2].Width = 100;
			}
			myItemView.SortColumnIndex = 1;
			myItemView.SortDescending = false;

			// Ratio above 1.0; the counterpart of the estimate-near view.
			myItemView = await clientProxy.CreateItemViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerCommonMyOverEstimate, Monitor = true }, new PredicateDefinition<IViewItem>(new[] { new Filter<IViewItem>(nameof(IViewItem.MyIsComplete), FilterOperation.EqualTo, false), new Filter<IViewItem>(nameof(IViewItem.MyEstimateRatio), FilterOperation.GreaterThan, 1.0) }, null)).ConfigureAwait(false);
			lock (myItemView.ViewColumnsLock)
			{
				ArrangeViewColumns(myItemView, nameof(IViewItem.Name), nameof(IViewItem.MyEstimate), nameof(IViewItem.MyTotalPeriodDuration));
				myItemView.ViewColumns[0].Width = 150;
				myItemView.ViewColumns[1].Width = 100;
				myItemView.ViewColumns[2].Width = 100;
			}
			myItemView.SortColumnIndex = 0;
			myItemView.SortDescending = false;
		}

		/// <summary>
		/// Views over all people, interests and periods, not just the current person's; the team
		/// methods create them only when the user may supervise.
		/// </summary>
		private async static Task CreateSupervisorCommonViewsAsync(IClientProxy clientProxy)
		{
			// An unfiltered person view showing only the Name column.
			var personView = await clientProxy.CreatePersonViewAsync(new ViewBaseSettings { Name = "People" }).ConfigureAwait(false);
			ArrangeViewColumns(personView, nameof(IViewPerson.Name));
			personView.SortColumnIndex = 0;
			personView.SortDescending = false;

			// EqualTo combined with Negate against String.Empty keeps people whose ItemName is not
			// empty.
			personView = await clientProxy.CreatePersonViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorActive }, new PredicateDefinition<IViewPerson>(new[] { new Filter<IViewPerson>(nameof(IViewPerson.ItemName), FilterOperation.EqualTo | FilterOperation.Negate, String.Empty) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(personView, nameof(IViewPerson.Name), nameof(IViewPerson.ItemName));
			personView.SortColumnIndex = 0;
			personView.SortDescending = false;

			// Only people with IsAway true, sorted on WentAway (index 1) descending.
			personView = await clientProxy.CreatePersonViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorAway }, new PredicateDefinition<IViewPerson>(new[] { new Filter<IViewPerson>(nameof(IViewPerson.IsAway), FilterOperation.EqualTo, true) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(personView, nameof(IViewPerson.Name), nameof(IViewPerson.WentAway));
			personView.SortColumnIndex = 1;
			personView.SortDescending = true;

			// All interests with no filter; ItemName and PersonName both get the wider 150 width.
			var interestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = "Assignments" }).ConfigureAwait(false);
			lock (interestView.ViewColumnsLock)
			{
				ArrangeViewColumns(interestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.PersonName), nameof(IViewInterest.Due), nameof(IViewInterest.Estimate), nameof(IViewInterest.Complete), nameof(IViewInterest.TotalPeriodDuration));
				interestView.ViewColumns[0].Width = 150;
				interestView.ViewColumns[1].Width = 150;
				interestView.ViewColumns[2].Width = 100;
				interestView.ViewColumns[3].Width = 100;
				interestView.ViewColumns[4].Width = 100;
			}
			interestView.SortColumnIndex = 0;
			interestView.SortDescending = false;

			// The same layout without the Complete column, keeping only interests with IsComplete
			// false.
			interestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorIncomplete }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>(nameof(IViewInterest.IsComplete), FilterOperation.EqualTo, false) }, null)).ConfigureAwait(false);
			lock (interestView.ViewColumnsLock)
			{
				ArrangeViewColumns(interestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.PersonName), nameof(IViewInterest.Due), nameof(IViewInterest.Estimate), nameof(IViewInterest.TotalPeriodDuration));
				interestView.ViewColumns[0].Width = 150;
				interestView.ViewColumns[1].Width = 150;
				interestView.ViewColumns[2].Width = 100;
				interestView.ViewColumns[3].Width = 100;
			}
			interestView.SortColumnIndex = 0;
			interestView.SortDescending = false;

			// Built with null filters, unlike the today, week and month views that follow, which
			// each add one zero-distance calendar filter.
			var periodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = "Time Slices" }, new PredicateDefinition<IViewPeriod>(null, null)).ConfigureAwait(false);
			ArrangeViewColumns(periodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.PersonName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			// Index 2 is Start after arrangement, so the newest periods are first.
			periodView.SortColumnIndex = 2;
			periodView.SortDescending = true;

			periodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorToday }, new PredicateDefinition<IViewPeriod>(new[] { new Filter<IViewPeriod>(nameof(IViewPeriod.CalendarDaysSinceEnd), FilterOperation.EqualTo, 0) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(periodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.PersonName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			periodView.SortColumnIndex = 2;
			periodView.SortDescending = true;

			periodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorThisWeek }, new PredicateDefinition<IViewPeriod>(new[] { new Filter<IViewPeriod>(nameof(IViewPeriod.CalendarWeeksSinceEnd), FilterOperation.EqualTo, 0) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(periodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.PersonName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			periodView.SortColumnIndex = 2;
			periodView.SortDescending = true;

			periodView = await clientProxy.CreatePeriodViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorThisMonth }, new PredicateDefinition<IViewPeriod>(new[] { new Filter<IViewPeriod>(nameof(IViewPeriod.CalendarMonthsSinceEnd), FilterOperation.EqualTo, 0) }, null)).ConfigureAwait(false);
			ArrangeViewColumns(periodView, nameof(IViewPeriod.ItemName), nameof(IViewPeriod.PersonName), nameof(IViewPeriod.Start), nameof(IViewPeriod.Duration));
			periodView.SortColumnIndex = 2;
			periodView.SortDescending = true;

			// The same four-day, 0.8 and 1.0 thresholds as the per-person item views, applied to
			// interest properties without the My prefix and with a PersonName column added.
			interestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorDueSoon, Monitor = true }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>(nameof(IViewInterest.IsComplete), FilterOperation.EqualTo, false), new Filter<IViewInterest>(nameof(IViewInterest.IsOverdue), FilterOperation.EqualTo, false), new Filter<IViewInterest>(nameof(IViewInterest.TimeUntilDue), FilterOperation.LessThanOrEqualTo, TimeSpan.FromDays(4)) }, null)).ConfigureAwait(false);
			lock (interestView.ViewColumnsLock)
			{
				ArrangeViewColumns(interestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.PersonName), nameof(IViewInterest.Due), nameof(IViewInterest.TotalPeriodDuration));
				interestView.ViewColumns[0].Width = 150;
				interestView.ViewColumns[1].Width = 150;
				interestView.ViewColumns[2].Width = 100;
				interestView.ViewColumns[3].Width = 100;
			}
			// Index 2 is Due after arrangement, ascending, so the soonest due is first.
			interestView.SortColumnIndex = 2;
			interestView.SortDescending = false;

			interestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorEstimateNear, Monitor = true }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>(nameof(IViewInterest.IsComplete), FilterOperation.EqualTo, false), new Filter<IViewInterest>(nameof(IViewInterest.EstimateRatio), FilterOperation.GreaterThan, 0.8), new Filter<IViewInterest>(nameof(IViewInterest.EstimateRatio), FilterOperation.LessThanOrEqualTo, 1.0) }, null)).ConfigureAwait(false);
			lock (interestView.ViewColumnsLock)
			{
				ArrangeViewColumns(interestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.PersonName), nameof(IViewInterest.Estimate), nameof(IViewInterest.TotalPeriodDuration));
				interestView.ViewColumns[0].Width = 150;
				interestView.ViewColumns[1].Width = 150;
				interestView.ViewColumns[2].Width = 100;
				interestView.ViewColumns[3].Width = 100;
			}
			// Index 0 is ItemName, so estimate views sort by item name.
			interestView.SortColumnIndex = 0;
			interestView.SortDescending = false;

			interestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorOverdue, Monitor = true }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>(nameof(IViewInterest.IsComplete), FilterOperation.EqualTo, false), new Filter<IViewInterest>(nameof(IViewInterest.IsOverdue), FilterOperation.EqualTo, true) }, null)).ConfigureAwait(false);
			lock (interestView.ViewColumnsLock)
			{
				ArrangeViewColumns(interestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.PersonName), nameof(IViewInterest.Due), nameof(IViewInterest.TotalPeriodDuration));
				interestView.ViewColumns[0].Width = 150;
				interestView.ViewColumns[1].Width = 150;
				interestView.ViewColumns[2].Width = 100;
				interestView.ViewColumns[3].Width = 100;
			}
			interestView.SortColumnIndex = 2;
			interestView.SortDescending = false;

			interestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerSupervisorOverEstimate, Monitor = true }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>(nameof(IViewInterest.IsComplete), FilterOperation.EqualTo, false), new Filter<IViewInterest>(nameof(IViewInterest.EstimateRatio), FilterOperation.GreaterThan, 1.0) }, null)).ConfigureAwait(false);
			lock (interestView.ViewColumnsLock)
			{
				ArrangeViewColumns(interestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.PersonName), nameof(IViewInterest.Estimate), nameof(IViewInterest.TotalPeriodDuration));
				interestView.ViewColumns[0].Width = 150;
				interestView.ViewColumns[1].Width = 150;
				interestView.ViewColumns[2].Width = 100;
				interestView.ViewColumns[3].Width = 100;
			}
			interestView.SortColumnIndex = 0;
			interestView.SortDescending = false;
		}

		/// <summary>
		/// Interest views limited to the current person through a PersonId filter.
		/// </summary>
		private async static Task CreateTeamCommonViewsAsync(IClientProxy clientProxy)
		{
			var myInterestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerTeamMyInterests }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>(nameof(IViewInterest.PersonId), FilterOperation.EqualTo, clientProxy.PersonId) }, null)).ConfigureAwait(false);
			lock (myInterestView.ViewColumnsLock)
			{
				ArrangeViewColumns(myInterestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.Due), nameof(IViewInterest.Estimate), nameof(IViewInterest.Complete), nameof(IViewInterest.TotalPeriodDuration));
				myInterestView.ViewColumns[0].Width = 150;
				myInterestView.ViewColumns[1].Width = 100;
				myInterestView.ViewColumns[2].Width = 100;
				myInterestView.ViewColumns[3].Width = 100;
			}
			// Index 1 is Due after arrangement, ascending.
			myInterestView.SortColumnIndex = 1;
			myInterestView.SortDescending = false;

			myInterestView = await clientProxy.CreateInterestViewAsync(new ViewBaseSettings { Name = Text.DatabaseInitializerTeamMyIncomplete }, new PredicateDefinition<IViewInterest>(new[] { new Filter<IViewInterest>(nameof(IViewInterest.PersonId), FilterOperation.EqualTo, clientProxy.PersonId), new Filter<IViewInterest>(nameof(IViewInterest.IsComplete), FilterOperation.EqualTo, false) }, null)).ConfigureAwait(false);
			lock (myInterestView.ViewColumnsLock)
			{
				ArrangeViewColumns(myInterestView, nameof(IViewInterest.ItemName), nameof(IViewInterest.Due), nameof(IViewInterest.Estimate), nameof(IViewInterest.TotalPeriodDuration));
				myInterestView.ViewColumns[0].Width = 150;
				myInterestView.ViewColumns[1].Width = 100;
				myInterestView.ViewColumns[2].Width = 100;
			}
			myInterestView.SortColumnIndex = 1;
			myInterestView.SortDescending = false;
		}

		/// <summary>
		/// Adds two graph configurations for periods to the proxy's wrap target: a pie of Duration
		/// split by ItemName, and a table of Hours by Date with one series per ItemName. Each gets
		/// a new Guid.
		/// </summary>
		private static void CreateCommonBindableGraphConfigurations(IClientProxy clientProxy)
		{
			var target = clientProxy.WrapTarget;
			target.PeriodBindableGraphConfigurations.Add(target.WrapBindableGraphConfiguration(new BindableGraphConfiguration { Id = Guid.NewGuid(), Name = @"Breakdown", ChartType = @"Pie", AggregationChoicePropertyName = @"Duration", CategoryDelineationPropertyName = @"ItemName", MultipleSeries = false, StackSeries = false }));
			target.PeriodBindableGraphConfigurations.Add(target.WrapBindableGraphConfiguration(new BindableGraphConfiguration { Id = Guid.NewGuid(), Name = @"Timesheet", ChartType = @"Table", AggregationChoicePropertyName = @"Hours", CategoryDelineationPropertyName = @"Date", SeriesDelineationPropertyName = @"ItemName", MultipleSeries = true, StackSeries = false }));
		}

		/// <summary>
		/// The team path: common views, then the per-person interest views, then the supervisor
		/// views when allowed, then the graph configurations.
		/// </summary>
		public static async Task TeamAsync(IClientProxy clientProxy)
		{
			await CreateCommonViewsAsync(clientProxy).ConfigureAwait(false);
			await CreateTeamCommonViewsAsync(clientProxy).ConfigureAwait(false);

			// AsyncLazy starts GetRegistrarAsync at most once, on the first await of Task, so the
			// two awaits in the condition share one fetch of the registrar.
			var lazyTeamAgent = new AsyncLazy<TeamAgentTransactor>(() => clientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>());
			// Evaluated left to right with short-circuit: in UserMode.Single the registrar is
			// never fetched. Otherwise supervisor views are added for an admin, or when
			// ExtrapolatedSuperviseeIds has any entry; a null list makes the comparison false.
			if (clientProxy.UserMode == UserMode.Single || (await lazyTeamAgent.Task.ConfigureAwait(false)).IsAdmin || (await lazyTeamAgent.Task.ConfigureAwait(false)).ExtrapolatedSuperviseeIds?.Any() == true)
				await CreateSupervisorCommonViewsAsync(clientProxy).ConfigureAwait(false);

			// Runs after every view has been created, as in the other templates.
			CreateCommonBindableGraphConfigurations(clientProxy);
		}

		/// <summary>
		/// Same decision as TeamAsync, but it creates neither the common views nor the graph
		/// configurations.
		/// </summary>
		public static async Task OnlyTeamAsync(IClientProxy clientProxy)
		{
			await CreateTeamCommonViewsAsync(clientProxy).ConfigureAwait(false);

			var lazyTeamAgent = new AsyncLazy<TeamAgentTransactor>(() => clientProxy.ChangeApplicationListener.GetRegistrarAsync<TeamAgentTransactor>());
			// The same short-circuit check as in TeamAsync, with one registrar fetch shared
			// through AsyncLazy.
			if (clientProxy.UserMode == UserMode.Single || (await lazyTeamAgent.Task.ConfigureAwait(false)).IsAdmin || (await lazyTeamAgent.Task.ConfigureAwait(false)).ExtrapolatedSuperviseeIds?.Any() == true)
				await CreateSupervisorCommonViewsAsync(clientProxy).ConfigureAwait(false);
		}
	}
}
