using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    public static class MinificationMapExtractor
    {
        public static NPath Setup(NPath symbols, NPath output) =>
            Program.SetupStep(nameof(MinificationMapExtractor), output, new[] { symbols }, symbols.InQuotes(), output.InQuotes());

        // Emscripten's symbol map holds one `index:name` a line; the map is one JSON object from each index to its name.
        public static void Run(string symbols, string output)
        {
            var map = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(symbols))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                    map[line.Substring(0, colon)] = line.Substring(colon + 1);
            }
            File.WriteAllText(Program.Output(output), JsonSerializer.Serialize(map));
        }
    }
}
