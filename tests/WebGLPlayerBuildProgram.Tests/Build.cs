using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Bee.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebGLPlayerBuildProgram.Tests
{
    // Runs the program as its host does: on a copy of the example project, made the current folder.
    public static class Build
    {
        public const string BuildTools = "Unity/Data/PlaybackEngines/WebGLSupport/BuildTools";
        public const string Artifacts = "Library/Bee/artifacts/WebGL/build/release";

        public static string Tools => Path.GetFullPath(BuildTools);

        // Each of `files` is made, holding its own path. A setting is a WebGLPlayerBuildConfig field, or `Class.Field`.
        public static List<ShellCommandArgs> Run(string[] files, params (string Setting, JsonNode Value)[] settings)
        {
            var example = Path.Combine(AppContext.BaseDirectory, "example");
            // The current folder belongs to the whole process, which is why the assembly turns off
            // test parallelization. Each run starts in a new, empty temp folder.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("webgl-").FullName);
            foreach (var file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
                Write(Path.GetRelativePath(example, file), File.ReadAllText(file));
            // Listed files are written after the example project, so a listed path that the
            // example also has is overwritten with its own path as text.
            foreach (var file in files)
                Write(file, file);

            var input = JsonNode.Parse(File.ReadAllText("input.json"));
            foreach (var (setting, value) in settings)
            {
                // A name without a dot goes into WebGLPlayerBuildConfig. Only the first two
                // dot-separated parts are used, and the class object must already be in
                // input.json.
                var path = setting.Contains('.') ? setting.Split('.') : new[] { "WebGLPlayerBuildConfig", setting };
                input[path[0]][path[1]] = value;
            }
            File.WriteAllText("input.json", input.ToJsonString());
            Assert.Equal(0, Program.Main(new[] { "input.json" }));
            // Each program start replaces Backend.Current, so this holds only this run's graph.
            return Backend.Current.Actions;
        }

        public static List<ShellCommandArgs> Run(params (string Setting, JsonNode Value)[] settings) => Run(Array.Empty<string>(), settings);

        /// <summary>
        /// The default output of "" matches every action of that name, since every string ends with
        /// "". Single throws unless exactly one action matches.
        /// </summary>
        public static ShellCommandArgs Action(this List<ShellCommandArgs> graph, string name, string output = "") =>
            graph.Single(action => action.Name == name && action.Outputs.Any(path => path.ToString().EndsWith(output)));

        // Runs a build step through the program's start, with the arguments that its action gives.
        public static int RunStep(ShellCommandArgs action) => Program.Main(action.Arguments.Skip(1).Select(argument => argument.Trim('"')).ToArray());

        public static void Write(string path, string text) => File.WriteAllText(Program.Output(path), text);
    }
}
