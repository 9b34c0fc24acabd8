/*
 * Loads predefined items from JSON files in a subdirectory of the configuration directory, and
 * creates each one that has no matching item already present. Subclasses supply three steps:
 * fetching the existing items, comparing a file item with an existing one, and creating an item. A
 * one-shot timer started in the constructor runs LoadItems once after the given delay. LoadItems
 * fetches the existing items once, deserializes every file and passes each item to
 * CreateFileItemIfNecessary. Failures are logged, and the load moves on to the next file.
 */
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace NationalInstruments.Skyline.TestMonitor
{
    internal abstract class PredefinedItemLoader<TFileItem, TExistingItem> : IDisposable
    {
        /// <summary>
        /// Owned by this loader and disposed in Dispose.
        /// </summary>
        private readonly Timer _predefinedItemCreationTimer;
        private readonly string _itemDirectory;
        private readonly int _loadTimeoutSeconds;
        private bool _disposed;

        public PredefinedItemLoader(int loadTimeoutSeconds, string loadDirectoryName, MessageService messageService, ITraceLogger traceLogger, TracePoint tracePoint)
        {
            _loadTimeoutSeconds = loadTimeoutSeconds;
            _itemDirectory = Path.Combine(SkylinePathConstants.ConfigurationDirectory, loadDirectoryName);
            MessageService = messageService;
            TraceLogger = traceLogger;
            TracePoint = tracePoint;
            // AutoReset false makes the timer fire a single time; for example, 5 seconds gives an
            // interval of 5000 ms. Elapsed runs on a thread-pool thread, so LoadItems runs off the
            // constructing thread.
            _predefinedItemCreationTimer = new Timer(TimeSpan.FromSeconds(_loadTimeoutSeconds).TotalMilliseconds) { AutoReset = false };
            _predefinedItemCreationTimer.Elapsed += LoadItems;
            _predefinedItemCreationTimer.Start();
        }

        protected MessageService MessageService { get; private set; }
        protected ITraceLogger TraceLogger { get; private set; }
        protected TracePoint TracePoint { get; private set; }

        /// <summary>
        /// True when fileItem already exists as existingItem, so no create is needed.
        /// </summary>
        protected abstract bool CompareItems(TFileItem fileItem, TExistingItem existingItem);

        /// <summary>
        /// Returns the id of the created item, or an Error; only the Error is used here.
        /// </summary>
        protected abstract ResultTuple<string> CreateItem(TFileItem fileItem);

        protected abstract ResultTuple<IEnumerable<TExistingItem>> PopulateExistingItems();

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Called from a timer, which swallows all exceptions anyway. This way, we can actually log the problem.")]
        protected virtual void LoadItems(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // The existing items are fetched once per load and are not updated as files create
            // items. If fetching fails, no file is read, and since the timer fires only once,
            // nothing retries.
            var existingItemsResult = PopulateExistingItems();
            if (existingItemsResult.HasError)
            {
                TraceLogger.Error($"Error while loading predefined items: {existingItemsResult.Error}");
                return;
            }

            try
            {
                // A missing directory throws here, outside the per-file try, and is handled by the
                // outer catch as a normal skip.
                foreach (var itemFile in Directory.GetFiles(_itemDirectory))
                {
                    try
                    {
                        // A file holding only JSON null deserializes to null. It is logged as
                        // empty and skipped.
                        var fileItem = JsonConvert.DeserializeObject<TFileItem>(File.ReadAllText(itemFile));
                        if (fileItem == null)
                        {
                            TraceLogger.Error($"Empty predefined item file {itemFile}");
                            continue;
                        }
                        // The returned error covers only a failed create; a file that matched an
                        // existing item returns null and is logged as loaded.
                        var error = CreateFileItemIfNecessary(fileItem, existingItemsResult.Result);
                        if (error != null)
                        {
                            TraceLogger.Error($"Error while loading predefined items: {error}");
                            continue;
                        }

                        TraceLogger.Log(TracePoint, $"Loaded predefined item at: {itemFile}");
                    }
                    catch (Exception ex) when (ex is DirectoryNotFoundException || ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is JsonException)
                    {
                        TraceLogger.Error($"Exception while trying to load a predefined item: {ex}");
                    }
                }
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException)
            {
                TraceLogger.Log(TracePoint, $"The predefined item directory {_itemDirectory} did not exist and was skipped.");
            }
            catch (Exception ex)
            {
                TraceLogger.Error($"Exception while trying to load predefined items: {ex}");
            }
        }

        protected Error CreateFileItemIfNecessary(TFileItem fileItem, IEnumerable<TExistingItem> existingItems)
        {
            // The comparison stops at the first existing item that matches, and a match means
            // nothing is created.
            if (existingItems.Where(item => CompareItems(fileItem, item)).Any())
            {
                return null;
            }

            // The id from a successful create is discarded, so null means success.
            return CreateItem(fileItem).Error;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases the timer, and _disposed makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    _predefinedItemCreationTimer.Dispose();

                    _disposed = true;
                }
            }
        }
    }
}
