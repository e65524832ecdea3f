/*
 * Writes a view's settings as short one-letter JSON properties into an object the caller has
 * already opened, so the caller writes the surrounding braces. Flags are written as 1 only when
 * set, so a reader must treat a missing key as false. Each column becomes its own object in the
 * "c" array.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using Allevik.Entities;
using Allevik.Client.Views;

namespace Allevik.Client
{
	public static partial class FlatFile
	{
		static async Task WriteGeneralDataAsync(
				JsonTextWriter writer,
				IViewBase view)
		{
			{
				await writer.WritePropertyNameAsync("i").ConfigureAwait(false);
				await writer.WriteValueAsync(view.Id.SerializeValue()).ConfigureAwait(false);

				await writer.WritePropertyNameAsync("n").ConfigureAwait(false);
				await writer.WriteValueAsync(view.Name).ConfigureAwait(false);

				if (view.Monitor)
				{
					await writer.WritePropertyNameAsync("m").ConfigureAwait(false);
					await writer.WriteValueAsync(1).ConfigureAwait(false);
				}

				// A negative index means no sort column, so both "s" and "d" are left out; "d"
				// never appears without "s".
				if (view.SortColumnIndex >= 0)
				{
					await writer.WritePropertyNameAsync("s").ConfigureAwait(false);
					await writer.WriteValueAsync(view.SortColumnIndex).ConfigureAwait(false);

					if(view.SortDescending)
					{
						await writer.WritePropertyNameAsync("d").ConfigureAwait(false);
						await writer.WriteValueAsync(1).ConfigureAwait(false);
					}
				}

				await writer.WritePropertyNameAsync("c").ConfigureAwait(false);
				await writer.WriteStartArrayAsync().ConfigureAwait(false);
				foreach (var vc in view.ViewColumns)
				{
					await writer.WriteStartObjectAsync().ConfigureAwait(false);

					await writer.WritePropertyNameAsync("p").ConfigureAwait(false);
					await writer.WriteValueAsync(vc.Property.Name).ConfigureAwait(false);

					await writer.WritePropertyNameAsync("w").ConfigureAwait(false);
					// Width is written as text rather than as a JSON number.
					await writer.WriteValueAsync(vc.Width.ToString()).ConfigureAwait(false);
	
					if (vc.IsVisible == true)
					{
						await writer.WritePropertyNameAsync("v").ConfigureAwait(false);
						await writer.WriteValueAsync(1).ConfigureAwait(false);
					}

					// Column indexers go under key "i" inside the column object, apart from the
					// view-level "i" that holds the id.
					await WriteIndexersAsync(writer, vc.Indexers, "i").ConfigureAwait(false);
					await writer.WriteEndObjectAsync().ConfigureAwait(false);
				}
				await writer.WriteEndArrayAsync().ConfigureAwait(false);
			}
			
		}
	}
}
