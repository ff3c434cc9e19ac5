using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    public class DataAssembler
    {
        public NPath Setup(NPath output, Dictionary<string, string> files)
        {
            NPath fileList = $"{output}.files.json";
            File.WriteAllText(Program.Output(fileList.ToString()), JsonSerializer.Serialize(files));
            return Program.SetupStep(nameof(DataAssembler), output, files.Keys.Select(file => (NPath)file).Prepend(fileList), output.InQuotes(), fileList.InQuotes());
        }

        // Writes the data file in the UnityWebData1.0 format: the signature, the size of the whole header, each
        // file's offset, size, name length and name, then the contents of the files in the same order.
        public static void Run(string output, string fileList)
        {
            var files = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(fileList));
            var contents = files.Keys.Select(File.ReadAllBytes).ToArray();
            var names = files.Values.Select(Encoding.UTF8.GetBytes).ToArray();
            var offset = (uint)(16 + 4 + names.Sum(name => 12 + name.Length));
            using var writer = new BinaryWriter(File.Create(Program.Output(output)));
            writer.Write(Encoding.ASCII.GetBytes("UnityWebData1.0\0"));
            writer.Write(offset);
            for (var i = 0; i < names.Length; i++)
            {
                writer.Write(offset);
                writer.Write((uint)contents[i].Length);
                writer.Write((uint)names[i].Length);
                writer.Write(names[i]);
                offset += (uint)contents[i].Length;
            }
            foreach (var content in contents)
                writer.Write(content);
        }
    }
}
