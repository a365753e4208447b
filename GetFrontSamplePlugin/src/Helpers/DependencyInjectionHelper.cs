/*
 * Holds one process-wide service container that Initialize builds and the two getters read;
 * Initialize must run first, or both getters throw. The update service implementation is picked
 * from SettingsHelper.UpdaterType at the moment Initialize runs. Settings overrides therefore have
 * to be applied before Initialize for the updater choice to take effect.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using Get.Front.SamplePlugin.Abstractions;
using Data;
using Data.Abstractions;
using Data.Enums;
using Data.ExternalServiceClients;
using Get.Front.SamplePlugin.Services;
using Get.Front.SamplePlugin.Services.Updaters;

namespace Get.Front.SamplePlugin.Helpers;

public static class DependencyInjectionHelper
{
    private static IServiceProvider _serviceProvider;

    public static void Initialize()
    {
        var services = new ServiceCollection();

        // IPluginLogger and ILoggerService are separate singleton registrations, so each resolves
        // its own IikoSdkPluginLoggingService instance rather than sharing one.
        services.AddSingleton<IPluginLogger, IikoSdkPluginLoggingService>();
        services.AddSingleton<ILoggerService, IikoSdkPluginLoggingService>();
        services.AddSingleton<IPluginInstanceHandler, MefPluginInstanceHandler>();
        services.AddSingleton<IConsoleAppHandler, ConsoleAppHandler>();
        services.AddScoped<IExternalServiceClient, RepositoryExternalServiceClient>();

        // An UpdaterType value outside these three cases registers no IUpdateService, and
        // resolving one then gives null.
        switch (SettingsHelper.UpdaterType)
        {
            case UpdaterType.None:
                services.AddSingleton<IUpdateService, StubUpdateService>();
                break;
            case UpdaterType.Repository:
                services.AddSingleton<IUpdateService, RepositoryAutoUpdateService>();
                break;
            case UpdaterType.Server:
                services.AddSingleton<IUpdateService, ServerUpdateService>();
                break;
        }

        _serviceProvider = services.BuildServiceProvider();
    }

    public static T GetService<T>()
    {
        if (_serviceProvider == null)
        {
            throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
        }

        // Returns null, not an exception, for a type that was never registered.
        return _serviceProvider.GetService<T>();
    }

    public static T GetScopedService<T>()
    {
        if (_serviceProvider == null)
        {
            throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
        }

        // Each call opens a new scope, so a scoped service such as IExternalServiceClient comes
        // back as a fresh instance every time, while singletons still come from the root
        // container.
        return _serviceProvider.CreateScope().ServiceProvider.GetService<T>();
    }
}
