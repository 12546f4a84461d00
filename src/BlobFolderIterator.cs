/*
 * Lists every blob under an optional folder prefix, page by page. Each blob is tested on its
 * modification time and on include and exclude regexes applied to its name relative to the folder.
 * Matches are handed to DoWork and counted as processed; the rest are counted as skipped.
 */
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.Application.Azure
{
	public class BlobFolderIterator : BlobIterator
	{
		/// <summary>
		/// A blob must be modified strictly after dateFilter. With no include filters every name
		/// qualifies; otherwise one include match is enough, and any exclude match overrides it.
		/// With include "\.csv$" and exclude "^tmp": "a.csv" matches, "tmp1.csv" and "a.txt" do
		/// not.
		/// </summary>
		private bool MatchingFile(string fileName, CloudBlob blob, DateTime? dateFilter, IEnumerable<Regex> filters, IEnumerable<Regex> excludes)
		{
			if (dateFilter != null)
			{
				if (blob.Properties.LastModified.Value.UtcDateTime.CompareTo(dateFilter.Value) <= 0)
					return false;
			}
			bool result = false;
			if (!filters.Any())
				result = true;

			foreach (var filter in filters)
			{
				if (filter.IsMatch(fileName))
				{
					result = true;
					break;
				}
			}
			foreach (var exclude in excludes)
			{
				if (exclude.IsMatch(fileName))
				{
					result = false;
					break;
				}
			}

			return result;
			
		}



		private DateTime? _dateFilter;
		private IEnumerable<Regex> _filters;
		private IEnumerable<Regex> _excludes;

		CloudBlobContainer _container;
		string _dirPrefix;

		public BlobFolderIterator(CloudBlobContainer container, string dirPrefix, DateTime? dateFilter, IEnumerable<Regex> filters, IEnumerable<Regex> excludes)
		{
			_dateFilter = dateFilter;
			_filters = filters;
			_excludes = excludes;
			_dirPrefix = dirPrefix;
			_container = container;
		}
		public override async Task Run(CancellationToken ct)
		{
			await Iterate(_container, _dirPrefix, _dateFilter, _filters, _excludes, ct);
		}
		private async Task Iterate(CloudBlobContainer container,string dirPrefix, DateTime? dateFilter, IEnumerable<Regex> filters, IEnumerable<Regex> excludes, CancellationToken ct)
		{
			BlobContinuationToken blobContinuationToken = null;
			do
			{
				ct.ThrowIfCancellationRequested();
				var folder = "";
				
				if (string.IsNullOrEmpty(dirPrefix))
				{
					folder = null; 
				}
				else
				{
					folder = dirPrefix + "/";
				}

				// The flat listing returns nested blobs with their full names, and the
				// continuation token drives paging until it comes back null.
				var resultSegment = await container.ListBlobsSegmentedAsync(folder, true, BlobListingDetails.None, null, blobContinuationToken,null,null);

				foreach (var item in resultSegment.Results)
				{
					// The cast holds because a flat listing yields blobs only, with no directory
					// entries.
					var file = (CloudBlob)item;
					// Attributes are fetched before the date test and DoWork, so both see current
					// properties.
					await file.FetchAttributesAsync();
					// The name is made relative by removing the leading folder prefix.
					if (MatchingFile((folder != null) ? file.Name.Substring(folder.Length) : file.Name, file, dateFilter, filters, excludes))
					{
						await DoWork(file, ct);
						ProcessedFileCount++;
					}
					else
						SkippedFileCount++;

					// Cancellation is checked after each blob as well as at the start of each
					// page.
					ct.ThrowIfCancellationRequested();

				}
				blobContinuationToken = resultSegment.ContinuationToken;
			} while (blobContinuationToken != null);
		}
	}
}
