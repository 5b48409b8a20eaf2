/*
 * Example host: does the native backup host's part and no more. It creates the wrapper, calls
 * Initialize, SetVMInfoCallbackHandle and SetWebProxy when asked, Connect, then the named public
 * job with the given arguments, and prints the result, the out/ref values, GetLastErrorString,
 * GetLastErrorCode and GetWarningList as JSON; then Dispose.
 *
 *   mono ExampleHost.exe [--classic] [--callback HANDLE] [--proxy SERVER] --subscription "SUB\TENANT"
 *        [--app APPID] [--secret SECRET] JOB [ARG ...]
 *
 * Each ARG is JSON (a string may be given bare); out parameters take no ARG. Of overloads taking
 * as many ARGs, the one whose string parameters meet the JSON strings is taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AzureSDKWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--classic")
                    options["classic"] = "true";
                else if (args[i].StartsWith("--") && i + 1 < args.Length)
                    options[args[i].Substring(2)] = args[++i];
                else
                    rest.Add(args[i]);
            }
            if (rest.Count == 0)
            {
                Console.Error.WriteLine("usage: ExampleHost [--classic] [--callback HANDLE] [--proxy SERVER] --subscription SUB\\TENANT [--app APPID] [--secret SECRET] JOB [ARG ...]");
                return 2;
            }
            Console.WriteLine(Run(options, rest[0], rest.Skip(1).ToArray()).ToString(Formatting.Indented));
            return 0;
        }

        public static JObject Run(IDictionary<string, string> options, string job, string[] jobArgs)
        {
            return Run(options, new[] { new KeyValuePair<string, string[]>(job, jobArgs) })[0];
        }

        /// <summary>
        /// Runs the jobs one after another on the same connected wrapper, as the host does when one
        /// job reads what an earlier one kept (a Refresh...List, then its Get...List); one output per
        /// job. The jobs are taken one at a time, so a caller may act between them.
        /// </summary>
        public static List<JObject> Run(IDictionary<string, string> options, IEnumerable<KeyValuePair<string, string[]>> jobs)
        {
            string value;
            CAzureWrapper wrapper = options.ContainsKey("classic") ? (CAzureWrapper)new CAzureServiceWrapper() : new CAzureResourceWrapper();
            var outputs = new List<JObject>();
            try
            {
                wrapper.Initialize("ExampleHost", "AzureSDKWrapperExample", 1);
                if (options.TryGetValue("callback", out value))
                    wrapper.SetVMInfoCallbackHandle(ulong.Parse(value));
                if (options.TryGetValue("proxy", out value))
                    wrapper.SetWebProxy(value, null, null, new List<string>());
                options.TryGetValue("subscription", out string subscription);
                options.TryGetValue("app", out string app);
                options.TryGetValue("secret", out string secret);
                bool connected = wrapper.Connect(subscription, app ?? "", secret ?? "");
                foreach (KeyValuePair<string, string[]> job in jobs)
                {
                    var output = new JObject();
                    outputs.Add(output);
                    output["connected"] = connected;
                    if (connected)
                        Invoke(wrapper, job.Key, job.Value, output);
                    output["lastError"] = wrapper.GetLastErrorString();
                    output["lastErrorCode"] = wrapper.GetLastErrorCode();
                    output["warnings"] = JArray.FromObject(wrapper.GetWarningList() ?? new List<string>());
                }
            }
            finally
            {
                wrapper.Dispose();
            }
            return outputs;
        }

        static void Invoke(CAzureWrapper wrapper, string job, string[] jobArgs, JObject output)
        {
            JToken[] arguments = jobArgs.Select(ParseArgument).ToArray();
            MethodInfo method = wrapper.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == job && m.GetParameters().Count(p => !p.IsOut) == arguments.Length)
                .OrderBy(m => m.GetParameters().Where(p => !p.IsOut).Zip(arguments, (p, a) => (p.ParameterType == typeof(string)) != (a.Type == JTokenType.String)).Count(mismatch => mismatch))
                .ThenBy(m => m.DeclaringType == wrapper.GetType() ? 0 : 1)
                .FirstOrDefault();
            if (method == null)
                throw new ArgumentException(string.Format("No public job {0} taking {1} arguments", job, jobArgs.Length));

            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0, a = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsOut)
                    continue;
                Type type = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
                values[i] = arguments[a++].ToObject(type);
            }
            object result = method.Invoke(wrapper, values);
            output["result"] = result == null ? JValue.CreateNull() : JToken.FromObject(result);
            var outValues = new JObject();
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.IsByRef)
                    outValues[parameters[i].Name] = values[i] == null ? JValue.CreateNull() : JToken.FromObject(values[i]);
            }
            output["out"] = outValues;
        }

        static JToken ParseArgument(string text)
        {
            try
            {
                // Dates stay strings (a blob snapshot time is an argument, not a date to reformat).
                return JToken.ReadFrom(new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonReaderException)
            {
                return new JValue(text);
            }
        }
    }
}
