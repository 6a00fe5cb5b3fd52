/*
 * Builds layered JSON configuration for a database's VSS writer and binds it to settings objects.
 * Sources are added in rising precedence: the default file beside the common application, an
 * optional config-set file, a classic-format file from the database's data directory, then an
 * optional JSON file there; later sources override earlier keys. GetConfigSet turns the
 * "configset" key of any configuration into a ConfigSet, so the set-less build can pick the set
 * file for GetConfiguration. BuildSettings needs the maxdb-vss-writer:commands section and binds
 * it and its sessionLog subsection.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Logging;

namespace Garrodex.MaxDb.Vss
{
    public class WriterConfigurationBase
    {
        /// <summary>
        /// Passed to AddClassicConfig when the classic-format file is added.
        /// </summary>
        private ILoggerFactory loggerFactory;
        /// <summary>
        /// Resolves the application path and each database's data directory.
        /// </summary>
        private IFileSystemService fileSystemService;

        public WriterConfigurationBase(ILoggerFactory loggerFactory, IFileSystemService fileSystemService)
        {
            this.loggerFactory = loggerFactory;
            this.fileSystemService = fileSystemService;
        }

        /// <summary>
        /// Gets the config set.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <returns>A ConfigSet.</returns>
        protected static ConfigSet GetConfigSet(IConfiguration config)
        {
            // Enum.TryParse also accepts numeric text, so "1" yields the member with value 1. A
            // missing key or an unknown name falls back to common.
            var configSetName = config["configset"];
            if (configSetName != null &&
                Enum.TryParse(typeof(ConfigSet), configSetName, true, out var parsedConfigSet))
                return (ConfigSet)parsedConfigSet;

            return ConfigSet.common;
        }

        protected IConfiguration GetConfigurationWithoutConfigSet(string databaseName)
        {
            // The default file is not optional, so Build throws if it is absent.
            var builder = new ConfigurationBuilder()
                .AddJsonFile(GetDefaultSettingsPath());

            // Added after the defaults so its keys win over them. The JSON file added next
            // overrides it in turn.
            builder.AddClassicConfig(loggerFactory, GetOldCustomSettingsPath(databaseName));

            builder.AddJsonFile(GetCustomSettingsPath(databaseName), optional: true);
            return builder.Build();
        }

        protected IConfiguration GetConfiguration(string databaseName, ConfigSet configSet)
        {
            // The config-set file sits between the defaults and the per-database sources, so it
            // overrides the defaults but not the database's own files.
            var builder = new ConfigurationBuilder()
                .AddJsonFile(GetDefaultSettingsPath())
                .AddJsonFile(GetConfigSetPath(configSet), optional: true);

            builder.AddClassicConfig(loggerFactory, GetOldCustomSettingsPath(databaseName));

            builder.AddJsonFile(GetCustomSettingsPath(databaseName), optional: true);
            return builder.Build();
        }

        /// <summary>
        /// Builds the settings.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>A WriterSettings.</returns>
        /// <exception cref="System.InvalidOperationException">No config for 'maxdb-vss-writer'</exception>
        protected static WriterSettings BuildSettings(IConfiguration configuration)
        {
            // Check whether a section 'maxdb-vss-writer' exits
            var writerSection = configuration
                .GetRequiredSection("maxdb-vss-writer")
                .GetRequiredSection("commands");

            // Bind configuration to WriterSettings instance
            var settings = new WriterSettings();
            // Bind matches keys to property names. Keys with no matching property are ignored.
            writerSection.Bind(settings);

            // sessionLog is a child of commands, so its keys are
            // maxdb-vss-writer:commands:sessionLog:*. A fresh instance replaces whatever the first
            // Bind set, and it keeps its defaults if the subsection is absent.
            var sessionLogSection = writerSection.GetSection("sessionLog");
            settings.SessionLogSettings = new SessionLogSettings();
            sessionLogSection.Bind(settings.SessionLogSettings);

            return settings;
        }

        protected string GetDefaultSettingsPath()
        {
            // GetApplicationPath returns a file path, so the directory part is taken before the
            // file name is joined.
            return Path.Combine(Path.GetDirectoryName(fileSystemService.GetApplicationPath(MaxBackApp.common))!,
                $"dbm.vsswriter.config.json");
        }

        protected string GetConfigSetPath(ConfigSet configSet)
        {
            // The enum member name forms the file name, so common gives dbm.vsswriter.common.json.
            return Path.Combine(Path.GetDirectoryName(fileSystemService.GetApplicationPath(MaxBackApp.common))!,
                $"dbm.vsswriter.{configSet}.json");
        }

        protected string GetCustomSettingsPath(string databaseName)
        {
            // Per-database files live in that database's data directory.
            return Path.Combine(fileSystemService.GetDataPath(databaseName), $"dbm.vsswriter.json");
        }

        protected string GetOldCustomSettingsPath(string databaseName)
        {
            return Path.Combine(fileSystemService.GetDataPath(databaseName), $"dbm.cmd_old");
        }
    }
}
