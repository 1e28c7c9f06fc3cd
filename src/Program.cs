/*
 * Encrypts named sections of a service's executable configuration file in place. Main turns each
 * command-line argument into a section name, then GetCustomConfig loads the service executable as
 * an assembly and opens its mapped .config file to fetch that section. While the file is read,
 * ConfigResolveEventHandler answers assembly lookups with the assembly kept in the shared static
 * field, so custom section types can be found. A section not yet protected is encrypted with the
 * DPAPI provider and the whole file is saved.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace DALRITRO.Tools.EncryptConfigSections
{
    class Program
    {

        /// <summary>
        /// Set by GetCustomConfig before the configuration is opened and read by
        /// ConfigResolveEventHandler; holds the most recently loaded assembly.
        /// </summary>
        private static Assembly configurationDefiningAssembly;

        /// <summary>
        /// Same steps as the other overload, but the as cast yields null for a section of another
        /// type, and no Configuration is returned, so changes cannot be saved back.
        /// </summary>
        protected static TConfig GetCustomConfig<TConfig>(string configDefiningAssemblyPath, string configFilePath, string sectionName) where TConfig : ConfigurationSection
        {
            // Subscribing before opening lets the configuration system resolve the section's
            // declaring type from an assembly loaded with LoadFrom, which default probing may not
            // find.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ConfigResolveEventHandler);
            configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

            var configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            var customConfig = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            var config = customConfig.GetSection(sectionName) as TConfig;
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ConfigResolveEventHandler);
            return config;
        }

        /// <summary>
        /// Hands back the opened Configuration through customConfig so the caller can save changes
        /// to the section.
        /// </summary>
        protected static ConfigurationSection GetCustomConfig(string configDefiningAssemblyPath, string configFilePath, string sectionName, out Configuration customConfig)
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ConfigResolveEventHandler);
            configurationDefiningAssembly = Assembly.LoadFrom(configDefiningAssemblyPath);

            var configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            customConfig = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            var config = customConfig.GetSection(sectionName);
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ConfigResolveEventHandler);
            return config;
        }

        /// <summary>
        /// Returns the same assembly for every failed lookup, whatever name was requested.
        /// </summary>
        protected static Assembly ConfigResolveEventHandler(object sender, ResolveEventArgs args)
        {
            return configurationDefiningAssembly;
        }

        static void Main(string[] args)
        {
            Console.WriteLine("Current Directory: " + Environment.CurrentDirectory);

            Console.WriteLine("Checking args..");

            if (args == null)
            {
                Console.WriteLine("args are null, not sure which section you want me to encrypt, exiting..");
                return;
            }
            else
            {
                Console.WriteLine("Something got sent from above...");
            }
            foreach (var arg in args)
            {
                Console.WriteLine("Working on {0} parameter", arg);
                try
                {

                    // Arguments are expected as "type, assembly"; only the type part is used
                    // afterwards.
                    var typeAndAssembly = arg.Split(',');
                    if (typeAndAssembly.Length < 2)
                    {
                        Console.WriteLine("Type and Assembly name for the configuration setting {0} was improperly defined", arg);
                        throw new Exception(string.Format("Type and Assembly name for the configuration setting {0} was improperly defined", arg));
                    }

                    // The section name is the text after the last dot: "A.B.MySection, Asm" gives
                    // "MySection"; with no dot, LastIndexOf yields -1 and the whole type part is
                    // kept.
                    var sectionName = typeAndAssembly[0].Substring(typeAndAssembly[0].LastIndexOf(".") + 1);
                    var sectionConfig = GetCustomConfig(Path.Combine(Environment.CurrentDirectory, "DALRITRO.Server.WindowsService.exe"),
                        Path.Combine(Environment.CurrentDirectory, "DALRITRO.Server.WindowsService.exe.config"),
                        sectionName, out var myConfig);

                    // Returning here ends Main, so any later arguments are not processed.
                    if (sectionConfig == null || myConfig == null)
                    {
                        Console.WriteLine("Config section {0} is not specified", sectionName);
                        return;
                    }

                    // Sections that are already protected are left unchanged.
                    if (!sectionConfig.SectionInformation.IsProtected)
                    {
                        Console.WriteLine("Section {0} appears to not be protected, protecting..", sectionConfig.SectionInformation.SectionName);

                        sectionConfig.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                        // ForceSave makes the section be written on save, and Full mode writes
                        // every property rather than only modified ones.
                        sectionConfig.SectionInformation.ForceSave = true;
                        myConfig.Save(ConfigurationSaveMode.Full);
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error occured: {0}", ex.ToString());
                    // Rethrowing ends the loop, so one failing argument stops the remaining ones.
                    throw;
                }

            }
        }
    }
}
