using System.IO;
using System.Linq;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    public static class FrameworkAssembler
    {
        // The line of BuildTools/UserJsprePlaceholder.js, which the link puts into build.js where the .jspre plugins go.
        public const string Placeholder = "// UserJsprePlaceholder";

        public static NPath Setup(bool threadsSupport, NPath framework, NPath source, NPath[] plugins) =>
            Program.SetupStep(nameof(FrameworkAssembler), framework, plugins.Prepend(source),
                new[] { $"{threadsSupport}", framework.InQuotes(), source.InQuotes() }.Concat(plugins.Select(plugin => plugin.InQuotes())).ToArray());

        public static void Run(bool threadsSupport, string framework, string source, string[] plugins)
        {
            var code = File.ReadAllText(source);
            if (!code.Contains(Placeholder))
                throw new InvalidDataException($"{source} has no '{Placeholder}' line");
            var pluginsCode = string.Join("\n", plugins.Select(File.ReadAllText));
            // Each pthread worker loads the framework too: the plugins run on the main thread only.
            if (threadsSupport)
                pluginsCode = $"if (!ENVIRONMENT_IS_PTHREAD) {{\n{pluginsCode}\n}}";
            File.WriteAllText(Program.Output(framework), code.Replace(Placeholder, pluginsCode));
        }
    }
}
