using System.IO;
using System.Text;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    public static class GzipMarker
    {
        public static NPath Setup(NPath input, NPath output) =>
            Program.SetupStep(nameof(GzipMarker), output, new[] { input }, input.InQuotes(), output.InQuotes());

        // Sets the gzip header's comment (flag FCOMMENT) to the mark by which Unity's loader knows its gzip files;
        // the rest of the stream stays as it is. A header CRC would no longer match, so it is left out.
        public static void Run(string input, string output)
        {
            var gzip = File.ReadAllBytes(input);
            if (gzip.Length < 10 || gzip[0] != 0x1f || gzip[1] != 0x8b)
                throw new InvalidDataException($"{input} is not a gzip file");

            var flags = gzip[3];
            var headerEnd = 10;
            if ((flags & 0x04) != 0) // FEXTRA
                headerEnd += 2 + (gzip[headerEnd] | gzip[headerEnd + 1] << 8);
            if ((flags & 0x08) != 0) // FNAME
                headerEnd = System.Array.IndexOf(gzip, (byte)0, headerEnd) + 1;
            var rest = headerEnd;
            if ((flags & 0x10) != 0) // FCOMMENT
                rest = System.Array.IndexOf(gzip, (byte)0, rest) + 1;
            if ((flags & 0x02) != 0) // FHCRC
                rest += 2;
            gzip[3] = (byte)((flags | 0x10) & ~0x02);

            using var stream = File.Create(Program.Output(output));
            stream.Write(gzip, 0, headerEnd);
            stream.Write(Encoding.ASCII.GetBytes("UnityWeb Compressed Content (gzip)\0"));
            stream.Write(gzip, rest, gzip.Length - rest);
        }
    }
}
