using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

/// <summary>
/// Non-generic base so every writable options instance can be initialized without knowing its
/// options type.
/// </summary>
public interface IWritableOptions
{
    /// <summary>
    ///     Initializes the options from the source configuration.
    /// </summary>
    /// <param name="force">
    ///     if set to <c>true</c> the initialization is forced.
    /// </param>
    CallResult Init(bool force);
}

/// <summary>
///     Extension of <see cref="Microsoft.Extensions.Options.IOptions{TOptions}" /> that allows the
///     configuration to be altered and persisted to the source configuration file.
/// </summary>
/// <typeparam name="T">Type of the options.</typeparam>
public interface IWritableOptions<out T> : IWritableOptions, Microsoft.Extensions.Options.IOptions<T> where T : class, new()
{
    /// <summary>
    ///     Reloads the configuration.
    /// </summary>
    void Reload();

    /// <summary>
    ///     Adds an Update to the list of pending updates.
    /// </summary>
    /// <param name="applyChanges"></param>
    void AddUpdate(Action<T> applyChanges);

    /// <summary>
    ///     Adds an Update to the list of pending updates.
    /// </summary>
    /// <param name="applyChanges"></param>
    void AddUpdate(Func<T, CallResult> applyChanges);

    /// <summary>
    ///     Cancels all the pending updates
    /// </summary>
    void ResetUpdates();

    /// <summary>
    ///     Save all pending updates and reloads the settings.
    /// </summary>
    CallResult CommitUpdates();

    /// <summary>
    ///     Read the configuration, execute the action and save the configuration file
    /// </summary>
    /// <param name="applyChanges">The Action that will be executed.</param>
    CallResult TryUpdate(Action<T> applyChanges);

    /// <summary>
    ///     Read the configuration, execute the action and save the configuration file
    /// </summary>
    /// <param name="applyChanges">The Action that will be executed.</param>
    CallResult TryUpdate(Func<T, CallResult> applyChanges);

    /// <summary>
    ///     Read the configuration, execute the action and save the configuration file
    /// </summary>
    /// <param name="applyChanges">The Action that will be executed.</param>
    /// <param name="doNotReload">
    ///     if set to <c>true</c> the configuration is not reloaded after saving.
    /// </param>
    CallResult TryUpdate(Func<T, CallResult> applyChanges, bool doNotReload);

    /// <summary>
    ///     Applies a sequence of updates to the configuration, and if all updates succeed, it must persist the updates
    ///     on to the file system. When a given update fails, the updates should stop being applied, and any previous updates
    ///     must be
    ///     rolled back (via <see cref="TryUpdate(Func{T,CallResult},bool)" />). The configuration before the call to this
    ///     method
    ///     must be the same as after it. The configuration file must remain unchanged.
    /// </summary>
    /// <param name="changeCallResults">The updates that need to be applied.</param>
    /// <returns>A <see cref="CallResult" /> indicating if the configuration updates and writing was successful.</returns>
    CallResult TryUpdate(params Func<T, CallResult>[] changeCallResults);
}
