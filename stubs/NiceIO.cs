// Stand-in for NiceIO, the path library that Unity's build programs use: only the members
// that the WebGL player build program calls, written from those callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Forward,
        Native
    }

    public class NPath : IEquatable<NPath>
    {
        private readonly string m_Path;

        public NPath(string path)
        {
            m_Path = path.Replace('\\', '/');
            if (m_Path.Length > 1)
                m_Path = m_Path.TrimEnd('/');
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => m_Path;

        public bool Equals(NPath other) => other is not null && other.m_Path == m_Path;

        public override bool Equals(object obj) => Equals(obj as NPath);

        public override int GetHashCode() => m_Path.GetHashCode();

        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);

        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);

        public string Extension => Path.GetExtension(FileName).TrimStart('.');

        public NPath Parent => m_Path.LastIndexOf('/') > 0 ? m_Path.Substring(0, m_Path.LastIndexOf('/')) : IsRelative ? "." : "/";

        public bool IsRelative => !Path.IsPathRooted(m_Path);

        public NPath Combine(NPath path) => path.IsRelative ? $"{m_Path}/{path}" : path;

        public NPath RelativeTo(NPath directory) => Path.GetRelativePath(directory.m_Path, m_Path);

        public bool IsChildOf(NPath directory) => m_Path.StartsWith(directory.m_Path + "/");

        public NPath MakeAbsolute() => Path.GetFullPath(m_Path);

        public string InQuotes(SlashMode slashMode = SlashMode.Forward) =>
            $"\"{(slashMode == SlashMode.Native ? m_Path.Replace('/', Path.DirectorySeparatorChar) : m_Path)}\"";

        public bool Exists() => File.Exists(m_Path) || Directory.Exists(m_Path);

        public byte[] ReadAllBytes() => File.ReadAllBytes(m_Path);

        public IEnumerable<NPath> Files(bool recurse) => Files("*", recurse);

        public IEnumerable<NPath> Files(string filter, bool recurse = false) =>
            Directory.GetFiles(m_Path, filter, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal).Select(file => new NPath(file));

        public IEnumerable<NPath> FilesIfExists(string filter = "*", bool recurse = false) =>
            Directory.Exists(m_Path) ? Files(filter, recurse) : Array.Empty<NPath>();
    }

    public static class NiceIOExtensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);

        public static string InQuotes(this string value) => $"\"{value}\"";
    }
}
