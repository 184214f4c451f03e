/*
 * Registers one of two file stores with dependency injection, either the local-path store or the
 * Azure Blob store, each alongside a policy source. Each store is a single singleton built by a
 * factory, and its interface registrations forward to that concrete registration, so every
 * interface resolves to the same instance. The local branch also registers a change watcher that
 * starts when it is first resolved and serves as the change source. A policy source passed in is
 * always added; otherwise a default is added only when none is registered yet.
 */
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Policies;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.FilesContext.DataAccess.AzureBlob;
using TELTATRO.FilesContext.DataAccess.LocalPath;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.FilesContext.DataAccess.Registration;

/// <summary>
///     Service wiring for the file stores. The local change watcher is started as soon as
///     it is first resolved.
/// </summary>
public static class FilesRegistration
{
    public static IServiceCollection AddLocalPathFiles(
        this IServiceCollection services,
        IFileRootLocation rootLocation,
        IFilePolicySource? policySource = null)
    {
        ArgumentNullException.ThrowIfNull(rootLocation);
        AddPolicySource(services, policySource);

        // one store instance behind queries, commands and local paths
        services.AddSingleton<IFileRootLocation>(rootLocation);
        // IFileURLResolver is optional here: GetService yields null when it is not registered, and
        // the store receives that null.
        services.AddSingleton(provider => new LocalPathFileStore(
            provider.GetRequiredService<IFileRootLocation>(),
            provider.GetRequiredService<IFilePolicySource>(),
            provider.GetRequiredService<IErrorLogger>(),
            provider.GetService<IFileURLResolver>()));
        // Forwarding to the concrete registration keeps queries, commands and local paths on one
        // store instance; registering each interface with its own implementation type would build
        // separate stores.
        services.AddSingleton<IFileQueries>(
            provider => provider.GetRequiredService<LocalPathFileStore>());
        services.AddSingleton<IFileCommands>(
            provider => provider.GetRequiredService<LocalPathFileStore>());
        services.AddSingleton<IFileLocalPaths>(
            provider => provider.GetRequiredService<LocalPathFileStore>());
        services.AddSingleton(provider =>
        {
            var watcher = new LocalPathChangeWatcher(
                provider.GetRequiredService<IFileRootLocation>(),
                provider.GetRequiredService<IErrorLogger>(),
                provider.GetService<TimeProvider>());
            // Start runs inside the singleton factory, so the watcher begins once, when it or
            // IFileChangeSource is first resolved.
            watcher.Start();
            return watcher;
        });
        services.AddSingleton<IFileChangeSource>(
            provider => provider.GetRequiredService<LocalPathChangeWatcher>());

        return services;
    }

    /// <summary>
    ///     Files stored as Azure Blobs.
    /// </summary>
    public static IServiceCollection AddAzureBlobFiles(
        this IServiceCollection services,
        AzureBlobFileStoreOptions options,
        IFilePolicySource? policySource = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        AddPolicySource(services, policySource);

        services.AddSingleton(options);
        services.AddSingleton(provider => new AzureBlobFileStore(
            provider.GetRequiredService<AzureBlobFileStoreOptions>(),
            provider.GetRequiredService<IFilePolicySource>(),
            provider.GetRequiredService<IErrorLogger>(),
            provider.GetService<TimeProvider>()));
        // Only queries and commands are exposed for blobs; this branch registers no
        // IFileLocalPaths or IFileChangeSource.
        services.AddSingleton<IFileQueries>(
            provider => provider.GetRequiredService<AzureBlobFileStore>());
        services.AddSingleton<IFileCommands>(
            provider => provider.GetRequiredService<AzureBlobFileStore>());

        return services;
    }

    private static void AddPolicySource(IServiceCollection services, IFilePolicySource? policySource)
    {
        if (policySource is not null)
        {
            services.AddSingleton(policySource);
        }
        else
        {
            // TryAdd keeps any earlier IFilePolicySource registration, so a source registered
            // before this call wins over the default.
            services.TryAddSingleton<IFilePolicySource>(new FilePolicyByOwnerKind());
        }
    }
}
