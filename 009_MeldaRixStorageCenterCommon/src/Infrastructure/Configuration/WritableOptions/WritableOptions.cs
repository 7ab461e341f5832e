/*
 * Reads one section of a JSON settings file, lets callers change it as a typed object, and writes
 * the file back only when the JSON differs. Every TryUpdate overload and CommitUpdates funnels
 * into TryUpdate(applyChanges, doNotReload), which holds the shared lock and retries
 * TryApplyChanges on IOException. After a write, Reload refreshes the configuration root and
 * copies the monitored options into Value again. Changes can be queued with AddUpdate and applied
 * together by CommitUpdates.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Utilities;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions
{
    public class WritableOptions<T> : IWritableOptions<T>
        where T : class, new()
    {
        private readonly ILogger _logger;
        private readonly IOptionsMonitor<T> _options;
        private readonly IConfigurationRoot _configuration;
        private readonly string _containerPath;
        private readonly string _sectionName;

        /// <summary>
        /// Detached copy of the options value, taken at construction and on every Reload; editing
        /// it does not touch the file until it is written back, as Init(true) does.
        /// </summary>
        public T Value { get; private set; }

        private readonly List<Func<T, CallResult>> _scheduledChanges = new();

        /// <summary>
        /// Used for reading and writing the file section: enums as names, numbers also readable
        /// from strings, trailing commas tolerated, non-ASCII and HTML-sensitive characters written
        /// unescaped, and properties alphabetized so the file layout is stable.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSettings = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            AllowTrailingCommas = true,
            Converters =
            {
                new JsonStringEnumConverter(),
            },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                    {
                        AlphabetizeProperties()
                    }
            }
        };

        /// <summary>
        /// Sorts each object contract's properties by ordinal name and renumbers Order to match;
        /// for example Zeta, alpha, Beta become Beta, Zeta, alpha, because uppercase letters sort
        /// before lowercase.
        /// </summary>
        private static Action<JsonTypeInfo> AlphabetizeProperties()
        {
            return typeInfo =>
            {
                if (typeInfo.Kind != JsonTypeInfoKind.Object)
                    return;

                var properties = typeInfo.Properties.OrderBy(p => p.Name, StringComparer.Ordinal).ToList();

                typeInfo.Properties.Clear();
                for (int i = 0; i < properties.Count; i++)
                {
                    properties[i].Order = i;
                    typeInfo.Properties.Add(properties[i]);
                }
            };
        }
        public WritableOptions(
            ILogger logger,
            IOptionsMonitor<T> options,
            IConfigurationRoot configuration,
            string containerPath,
            string sectionName)
        {
            _logger = logger;
            _options = options;
            _configuration = configuration;
            _containerPath = containerPath;
            _sectionName = sectionName;

            CloneCurrentValue();
        }


        public void Reload()
        {
            _configuration.Reload();
            _logger.LogDebug("{type} reloaded.", _configuration.GetType().Name);
            CloneCurrentValue();
        }

        /// <summary>
        /// All delegates run on the same object before CallResult.Eval sees their results, because
        /// ToArray forces the Select.
        /// </summary>
        public CallResult TryUpdate(params Func<T, CallResult>[] changeCallResults)
        {
            return TryUpdate(x =>
                CallResult.Eval(changeCallResults.Select(r => r(x)).ToArray()));
        }

        public void AddUpdate(Action<T> applyChanges)
        {
            _scheduledChanges.Add(x =>
            {
                applyChanges(x);
                return CallResult.Success();
            });
        }

        public void AddUpdate(Func<T, CallResult> applyChanges)
        {
            _scheduledChanges.Add(applyChanges);
        }

        public void ResetUpdates()
        {
            _scheduledChanges.Clear();
        }

        /// <summary>
        /// Applies all queued changes in one read-modify-write; the queue is not emptied here, only
        /// ResetUpdates clears it.
        /// </summary>
        public CallResult CommitUpdates()
        {
            return TryUpdate(_scheduledChanges.ToArray());
        }

        public CallResult TryUpdate(Action<T> applyChanges)
        {
            return TryUpdate(x=>
            {
                applyChanges(x);
                return CallResult.Success();
            });
        }
        
        public CallResult TryUpdate(Func<T, CallResult> applyChanges)
        {
            return TryUpdate(applyChanges, false);
        }

        /// <summary>
        /// The lock is static, so updates of every WritableOptions instance run one at a time, even
        /// for different files or sections.
        /// </summary>
        public CallResult TryUpdate(Func<T, CallResult> applyChanges, bool doNotReload)
        {
            lock (Lock.Object)
            using (_logger.BeginScope(nameof(WritableOptions<T>)))
            {
                Exception? lastException = null;
                // Up to five attempts: an IOException waits 250 ms and retries, so a file that
                // stays locked fails after about 1.25 seconds; any other exception, including the
                // parse and format errors below, stops at once.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        return TryApplyChanges(applyChanges, doNotReload);
                    }
                    catch(IOException ex)
                    {
                        _logger.LogDebug("Write options failed. Try #{num}. Exception: {exc}", i, ex);
                        lastException = ex;

                        Thread.Sleep(250);
                    }
                    catch(Exception ex)
                    {
                        lastException = ex;
                        break;
                    }
                }


                _logger.LogError(lastException, "Write options failed.");

                return CallResult.Fail("Failed to save data.", lastException);
            }
        }

        private CallResult TryApplyChanges(Func<T, CallResult> applyChanges, bool doNotReload)
        {
            using (global::MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(_logger, nameof(TryApplyChanges)))
            {
                // ensures that writing to file will succeed
                _containerPath.TrimEnd(Path.DirectorySeparatorChar).EnsureDirectoryExists();

                if (!File.Exists(_containerPath))
                    File.WriteAllText(_containerPath, "{}");

                var parseResult = File.ReadAllText(_containerPath).TryParseJson();

                if (!(bool)parseResult)
                    throw new JsonException($"The file is not a json document. Filename: {_containerPath}", parseResult.Exception);

                var containerNode = parseResult.Result;

                if (containerNode is not JsonObject containerObject)
                    throw new FormatException($"The file format is invalid. Filename: {_containerPath}");

                // Snapshot of the file before the change, used to skip writes that change nothing;
                // skipping also skips Reload.
                var originalContainer = containerNode.DeepClone();

                // Uses the file's section if it deserializes to a value; for a missing or null
                // section it copies the current options value, and falls back to new T() only if
                // that yields null.
                var valueObject = containerObject[_sectionName]
                                    .Deserialize<T>(_jsonSettings) ??
                                    JsonSerializer.SerializeToNode(_options.CurrentValue)
                                    .Deserialize<T>() ??
                                    new T();

                var applyResult = applyChanges(valueObject);

                if (!(bool)applyResult)
                    return applyResult;

                // A result carrying a value replaces the edited object, which is how Init(true)
                // writes Value.
                if (applyResult is CallResult<T> withValue)
                    valueObject = withValue.Result;

                containerNode[_sectionName] = JsonSerializer.SerializeToNode(valueObject, _jsonSettings);

                if (JsonNode.DeepEquals(originalContainer, containerNode))
                {
                    _logger.LogDebug("Skip updating '{file}' since '{section}' has not changes", _containerPath, _sectionName);
                    return CallResult.Success();
                }

                var newJson = containerNode.ToJsonString(_jsonSettings);

                _logger.LogDebug("Updating '{file}' since '{section}' has changes", _containerPath, _sectionName);
                _logger.LogTrace("Writing:\n\r {newJson}", newJson);

                File.WriteAllText(_containerPath, newJson);

                if (!doNotReload)
                    Reload();

                return CallResult.Success();
            }
        }

        /// <summary>
        /// Runs the normal update without reloading. Without force the section is only
        /// re-serialized, so a missing section is created from the current options and the file is
        /// written only if the result differs; with force the Value snapshot replaces the section.
        /// </summary>
        CallResult IWritableOptions.Init(bool force)
        {
            return TryUpdate(
                x =>
                {
                    if (!force)
                        return CallResult.Success();

                    return CallResult.Success(Value);
                },
                true);
        }

        /// <summary>
        /// Round-trips through JSON with default serializer options, so Value shares no references
        /// with the monitor's instance; MemberNotNull lets the constructor count Value as assigned
        /// through this call.
        /// </summary>
        [MemberNotNull(nameof(Value))]
        private void CloneCurrentValue()
        {
            // Clone to avoid side effects while building a new value
            // e.g. any code in setters
            Value = JsonSerializer.SerializeToNode(_options.CurrentValue).Deserialize<T>() ?? new T();
        }
    }
}
