/*
 * Reads the process command line into a map of lowercased switches to values, then copies selected
 * entries into public string fields. OnPrepare empties those fields first. LoadArguments parses,
 * then applies. A switch absent from the command line leaves its field null, not empty.
 */
namespace CommandLineSettings {
    using System.Collections.Generic;
    using UnityEditor;
    using UnityEngine;
    using Files;

    class CommandLineConfig : SingletonBase<CommandLineConfig> {
        public string tempValue;
        public string pendingText;
        public string androidBundlePath;
        public string iOSBundlePath;
        public string logFile;

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnPrepare () {
            tempValue = string.Empty;

            pendingText = string.Empty;

            androidBundlePath = string.Empty;

            iOSBundlePath = string.Empty;
        }

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void LoadArguments () {
            var arguments = ParseArguments ();
            ApplyArguments (arguments);
        }

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static Dictionary<string, string> ParseArguments () {
            var result = new Dictionary<string, string> ();
            var args = System.Environment.GetCommandLineArgs ();

            // Only tokens starting with "-" become keys; other tokens are skipped unless taken as
            // a value, so index 0 (the executable path) is ignored.
            for (int index = 0; index < args.Length; index++) {
                if (args[index].StartsWith ("-", System.StringComparison.Ordinal)) {
                    var key = args[index];
                    var value = System.String.Empty;

                    // The next token is the value only if it exists and does not start with "-".
                    // Example: "-Foo bar -Baz" gives {"-foo":"bar", "-baz":""}.
                    if (index < args.Length - 1) {
                        if (!args[index + 1].StartsWith ("-", System.StringComparison.Ordinal)) {
                            value = args[index + 1];
                            index++;
                        }
                    }

                    // Lowercased so lookups match whatever case was typed; ApplyArguments
                    // lowercases its keys too.
                    key = key.ToLower ();

                    // On a repeated switch, the first occurrence wins.
                    if (!result.ContainsKey (key)) {
                        result.Add (key, value);
                    }
                }
            }
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void ApplyArguments (Dictionary<string, string> arguments) {
            // TryGetValue sets the field to null when the key is missing, replacing the empty
            // string from OnPrepare.
            arguments.TryGetValue ("-AndroidBundlePath".ToLower (), out androidBundlePath);
            Debug.Log (androidBundlePath);
            arguments.TryGetValue ("-AndroidBundlePath".ToLower (), out iOSBundlePath);
            Debug.Log (iOSBundlePath);
            arguments.TryGetValue ("-logFile".ToLower (), out logFile);
        }

        [System.Runtime.CompilerServices.MethodImpl (System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnFinish () {
        }

    }

}
