using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.WindowsAzure;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.Azure.Management.KeyVault;
using Microsoft.Azure.KeyVault;
using Newtonsoft.Json;


namespace AzureSDKWrapper
{
    public class AzureAssemblyResolver
    {
        private static AzureLoggerSingleton AzureLogger { get; }
        private static List<AzureAssemblyResolverContext> contextList;

        static AzureAssemblyResolver()
        {
            AzureLogger = AzureLoggerSingleton.Instance;
            contextList = new List<AzureAssemblyResolverContext>();

            // This should be the first thing that gets added, since we want it to fire before the default
            // handler gets called
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AzureAssemblyResolverCallback);
        }

        public static bool AddResolverContext(string depsSubDirName, List<string> whiteList = null)
        {
            try
            {
                lock(contextList) {
                    if (!contextList.Any(context => context.DepsDirInfo.Name.ToLower() == depsSubDirName.ToLower())) {
                        AzureLogger.Debug("AddResolverContext", "Adding assembly resolver context for subdir [{0}], whitelist size = [{1}]", depsSubDirName, whiteList?.Count ?? 0);
                        AzureAssemblyResolverContext newContext = new AzureAssemblyResolverContext(depsSubDirName, whiteList);
                        contextList.Add(newContext);
                    }
                }

                return true;

            } catch(Exception ex)
            {
                AzureLogger.Error("AddResolverContext", "Exception - [{0}]", ex.ToString());
            }

            return false;
        }

        private static Assembly AzureAssemblyContextResolver(AzureAssemblyResolverContext context, Object sender, ResolveEventArgs args) {
            try {
                if(context == null) {
                    return null;
                }

                if(!context.DepsDirInfo.Exists) {
                    AzureLogger.DebugLow("AzureAssemblyContextResolver", "Skipping context for directory [{0}] because it does not exist", context.DepsDirInfo.FullName);
                    return null;
                }

                string extractedDepsAssemblyName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name;
                extractedDepsAssemblyName += ".dll";
                
                if(context.ResolverWhiteList != null && !context.ResolverWhiteList.Contains(extractedDepsAssemblyName, StringComparer.OrdinalIgnoreCase)) {
                    AzureLogger.debugLow("Assembly file [{0}] is not on the white list for directory [{1}]", extractedDepsAssemblyName, context.DepsDirInfo.FullName);
                    return null;
                }

                if (context.DepsDirInfo.EnumerateFiles(extractedDepsAssemblyName, SearchOption.TopDirectoryOnly).Count() == 0)
                {
                    // Dont even bother trying to load it, other context handlers will have the chance to load, and 
                    // this assembly doesnt exist anyway
                    AzureLogger.debugLow("Assembly file [{0}] is not in directory [{1}]", extractedDepsAssemblyName, context.DepsDirInfo.FullName);
                    return null;
                }
                
                string assemblyPath = Path.Combine(context.DepsDirInfo.FullName, extractedDepsAssemblyName);
                AzureLogger.debugLow("Attempting to resolve assembly [{0}] from [{1}]", args.Name, assemblyPath);

                AssemblyName diskAssembly = AssemblyName.GetAssemblyName(assemblyPath);
                AssemblyName resolverAssembly = new AssemblyName(args.Name);

                // Only check this if the resolver assembly has a version itself
                // Sometimes frameworks/programs require assemblies without versions for ridiculous reasons, we still want that
                // to play nicely when chaining stuff together
                if(resolverAssembly.Version != null) {
                    Version resolverVersion = resolverAssembly.Version;
                    Version diskVersion = diskAssembly.Version;

                    if(resolverVersion != diskVersion) {
                        if(resolverVersion > diskVersion) {
                            // The requested version is bigger than what we have on disk, skip - do not notify the user,
                            // either an aggregate domain or the standard domain will hit this path anyway

                            AzureLogger.debugLow("Could not resolve requested assembly [{0}] from path [{1}] because requested version is greater than on disk DLL version", args.Name, assemblyPath);
                            return null;
                        } else {
                            // The requested assembly is lower than what we have on disk for whatever reason, still allow it to load but post a warning in case
                            AzureLogger.debugLow("Requested assembly version [{0}] for assembly [{1}] does not match on disk DLL assembly version [{2}] in DLL [{3}]", resolverVersion.ToString(), resolverAssembly.Name, diskVersion.ToString(), assemblyPath);
                        }
                    }
                }
                
                AzureLogger.debugLow("Loading assembly [{0}] from [{1}]", diskAssembly.FullName, assemblyPath);
                return Assembly.LoadFrom(assemblyPath);

            } catch(Exception ex) {
                AzureLogger.Error("AzureAssemblyContextResolver", "Resolver failed to load assembly [{0}] from path [{1}]", args.Name, context.DepsDirInfo.FullName);
                AzureLogger.error("Exception - [{0}]", ex.ToString());
            }
            
            return null;
        }

        // This is not a method, it should be an event delegate that is called during Assembly.Resolve operations
        public static Assembly AzureAssemblyResolverCallback(Object sender, ResolveEventArgs args)
        {
            Assembly requestedAssembly = null;
            
            try {
                lock(contextList) {
                    foreach(AzureAssemblyResolverContext context in contextList) {
                        requestedAssembly = AzureAssemblyContextResolver(context, sender, args);
                        if(requestedAssembly != null) {
                            break;
                        }
                    }
                }
            } catch(Exception e) {
                AzureLogger.Error("AzureAssemblyResolverCallback", "Exception - [{0}]", e.ToString());
            }

            return requestedAssembly;
        }

        private class AzureAssemblyResolverContext
        {
            public List<string> ResolverWhiteList { get; }
            public DirectoryInfo DepsDirInfo { get; }

            public AzureAssemblyResolverContext(string depsSubDirName, List<string> whiteList = null)
            {
                // N.B. Shell assemblies are loaded out of working directory on Linux, IIS likes to load things out of
                // the Windows\ directory, we cannot take this for granted, and cannot use working directory either.
                string lowerDepsSubDirName = depsSubDirName.ToLower();
                
                string depsDirPath = Path.Combine(new FileInfo((new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath).Directory.FullName, depsSubDirName);
                DepsDirInfo = new DirectoryInfo(depsDirPath);
                ResolverWhiteList = whiteList;
                return;
            }
        }
    }
}
