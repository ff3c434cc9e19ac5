// Stand-in for Bee's native programs and Emscripten toolchain: a NativeProgram adds the emcc compile, archive or
// link actions that its settings call for. Only the members that the program and its host call, written from those callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.Toolchain.Emscripten;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public enum CodeGen
    {
        Release
    }

    public class Architecture
    {
    }

    public abstract class ToolChain
    {
        public abstract NativeProgramFormat StaticLibraryFormat { get; }
    }

    public class NativeProgramFormat(string extension)
    {
        public string Extension { get; } = extension;
    }

    public class NativeProgramConfiguration(CodeGen codeGen, ToolChain toolChain, bool lump)
    {
        public ToolChain ToolChain { get; } = toolChain;
        public bool Lump { get; } = lump;
        public string Identifier { get; } = $"{codeGen}".ToLowerInvariant();
    }

    public class ArtifactLocationPolicy(NPath directory)
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory;

        public NPath Directory { get; } = directory;
    }

    public class PrebuiltLibrary(NPath path, string flag)
    {
        public NPath Path { get; } = path;
        public string Flag { get; } = flag;
    }

    public class StaticLibrary(NPath path) : PrebuiltLibrary(path, null);

    public class NativeProgramList<T> : List<T>
    {
        public void Add(IEnumerable<T> items) => AddRange(items);
    }

    public class PerFileDefines : List<(string Define, NPath File)>
    {
        public void Add(string define, IEnumerable<NPath> files) => AddRange(files.Select(file => (define, file)));
    }

    public class BuiltNativeProgram(NPath[] paths)
    {
        public NPath[] Paths { get; } = paths;
    }

    public class NativeProgram(string name)
    {
        private readonly List<Func<EmscriptenSettings, EmscriptenSettings>> m_CompilerSettings = new List<Func<EmscriptenSettings, EmscriptenSettings>>();
        private readonly List<Func<EmscriptenSettings, EmscriptenSettings>> m_LinkerSettings = new List<Func<EmscriptenSettings, EmscriptenSettings>>();

        public string Name { get; } = name;
        public NativeProgramList<PrebuiltLibrary> Libraries { get; } = new NativeProgramList<PrebuiltLibrary>();
        public NativeProgramList<NPath> Sources { get; } = new NativeProgramList<NPath>();
        public NativeProgramList<NPath> NonLumpableFiles { get; } = new NativeProgramList<NPath>();
        public PerFileDefines PerFileDefines { get; } = new PerFileDefines();
        public NativeProgramList<bool> SupportLeafInputCaching { get; } = new NativeProgramList<bool>();

        public List<Func<EmscriptenSettings, EmscriptenSettings>> CompilerSettingsForEmscripten() => m_CompilerSettings;

        public List<Func<EmscriptenSettings, EmscriptenSettings>> DynamicLinkerSettingsForEmscripten() => m_LinkerSettings;

        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration configuration, NativeProgramFormat format, NPath targetDirectory = null)
        {
            var toolchain = (EmscriptenToolchain)configuration.ToolChain;
            var artifacts = ArtifactLocationPolicy.Factory(this, configuration).Directory;
            NPath output = $"{targetDirectory ?? artifacts}/{Name}.{format.Extension}";
            var compiler = m_CompilerSettings.Aggregate(toolchain.CreateCompiler(), (settings, add) => add(settings));

            if (format is EmscriptenExecutableFormat)
            {
                var linker = m_LinkerSettings.Aggregate(new EmscriptenSettings(), (settings, add) => add(settings));
                var wasm = toolchain.Sdk.Architecture == EmscriptenArchitecture.Wasm;
                var outputs = new List<NPath> { output };
                if (wasm)
                    outputs.Add($"{output.Parent}/{Name}.wasm");
                if (linker.Multithreading)
                    outputs.Add($"{output.Parent}/{Name}.worker.js");
                if (linker.EmitSymbolMap)
                    outputs.Add($"{output}.symbols");
                if (!wasm && linker.MemoryInitFile)
                    outputs.Add($"{output}.mem");
                Backend.Current.AddAction("Link_Emscripten", outputs.ToArray(), Libraries.Select(library => library.Path).ToArray(),
                    toolchain.Sdk.Emcc.InQuotes(),
                    new[] { "-o", output.InQuotes() }.Concat(compiler.Flags).Concat(linker.Flags)
                        .Concat(Libraries.Select(library => $"{library.Flag} {library.Path.InQuotes()}".Trim())).ToArray());
                return new BuiltNativeProgram(outputs.ToArray());
            }

            // A static library: the lumpable sources compile as one lump file, the others one by one.
            var lumped = configuration.Lump ? Sources.Except(NonLumpableFiles).ToArray() : Array.Empty<NPath>();
            var units = Sources.Except(lumped).Select(source => (Source: source, Inputs: new[] { source })).ToList();
            if (lumped.Length > 0)
            {
                NPath lump = $"{artifacts}/{Name}_lump.cpp";
                Directory.CreateDirectory(artifacts.ToString());
                File.WriteAllLines(lump.ToString(), lumped.Select(source => $"#include \"{source.MakeAbsolute()}\""));
                units.Add((lump, lumped.Prepend(lump).ToArray()));
            }

            var objects = units.Select(unit =>
            {
                NPath objectFile = $"{artifacts}/{unit.Source.FileNameWithoutExtension}.o";
                Backend.Current.AddAction("C_Emscripten", new[] { objectFile }, unit.Inputs, toolchain.Sdk.Emcc.InQuotes(),
                    new[] { "-c", "-o", objectFile.InQuotes() }.Concat(compiler.Flags)
                        .Concat(PerFileDefines.Where(define => define.File.Equals(unit.Source)).Select(define => $"-D{define.Define}"))
                        .Append(unit.Source.InQuotes()).ToArray());
                return objectFile;
            }).ToArray();
            Backend.Current.AddAction("Archive_Emscripten", new[] { output }, objects, toolchain.Sdk.Emar.InQuotes(),
                new[] { "rcs", output.InQuotes() }.Concat(objects.Select(objectFile => objectFile.InQuotes())).ToArray());
            return new BuiltNativeProgram(new[] { output });
        }
    }
}

namespace Bee.Toolchain.Emscripten
{
    using Bee.NativeProgramSupport;

    public enum EmscriptenArchitecture
    {
        AsmJs,
        Wasm
    }

    public enum EmscriptenMultithreadingMode
    {
        Disabled,
        Enabled
    }

    public enum EmscriptenLineEndingsMode
    {
        LF
    }

    public class EmscriptenSdk(NPath root, EmscriptenArchitecture architecture)
    {
        public EmscriptenArchitecture Architecture { get; } = architecture;
        public NPath Emcc { get; } = $"{root}/emscripten/emcc";
        public NPath Emar { get; } = $"{root}/emscripten/emar";
        public NPath NodeExe { get; } = $"{root}/node/node{HostPlatform.Exe}";
    }

    public class EmscriptenToolchain(EmscriptenSdk sdk, string staticLibraryExtension, EmscriptenMultithreadingMode multithreading) : ToolChain
    {
        public EmscriptenSdk Sdk { get; } = sdk;

        public override NativeProgramFormat StaticLibraryFormat => new NativeProgramFormat(staticLibraryExtension);

        public EmscriptenSettings CreateCompiler() => new EmscriptenSettings().WithMultithreading_Compiler(multithreading);
    }

    public class EmscriptenExecutableFormat(EmscriptenToolchain toolchain, string extension) : NativeProgramFormat(extension);

    public class JavascriptLibrary(NPath path) : PrebuiltLibrary(path, "--js-library");

    public class PreJsLibrary(NPath path) : PrebuiltLibrary(path, "--pre-js");

    // The compiler's or the linker's settings, as emcc flags.
    public class EmscriptenSettings
    {
        public List<string> Flags { get; } = new List<string>();
        public bool MemoryInitFile;
        public bool EmitSymbolMap;
        public bool Multithreading;

        private EmscriptenSettings With(bool enable, params string[] flags)
        {
            if (enable)
                Flags.AddRange(flags);
            return this;
        }

        public EmscriptenSettings WithLinkTimeOptimization(bool enable) => With(enable, "-flto");

        public EmscriptenSettings WithMultithreading_Compiler(EmscriptenMultithreadingMode mode) => With(mode == EmscriptenMultithreadingMode.Enabled, "-pthread");

        public EmscriptenSettings WithMemoryInitFile(bool enable)
        {
            MemoryInitFile = enable;
            return With(true, "--memory-init-file", enable ? "1" : "0");
        }

        public EmscriptenSettings WithOptLevel(string level) => With(true, $"-O{level}");

        public EmscriptenSettings WithDebugLevel(string level) => With(true, $"-g{level}");

        public EmscriptenSettings WithOutputEol(EmscriptenLineEndingsMode mode) => With(true, "--output_eol", "linux");

        public EmscriptenSettings WithNoExitRuntime(bool enable) => WithEmscriptenSetting("EXIT_RUNTIME", enable ? "0" : "1");

        public EmscriptenSettings WithEmitSymbolMap(bool enable)
        {
            EmitSymbolMap = enable;
            return With(enable, "--emit-symbol-map");
        }

        public EmscriptenSettings WithEnableProfiling(bool enable) => With(enable, "--profiling-funcs");

        public EmscriptenSettings WithExportedRuntimeMethods(params string[] methods) => WithEmscriptenSetting("EXPORTED_RUNTIME_METHODS", string.Join(",", methods));

        public EmscriptenSettings WithMultithreading_Linker(EmscriptenMultithreadingMode mode)
        {
            Multithreading = mode == EmscriptenMultithreadingMode.Enabled;
            return With(Multithreading, "-pthread");
        }

        public EmscriptenSettings WithEmscriptenSetting(string name, string value) => With(true, "-s", $"{name}={value}");

        public EmscriptenSettings WithCustomFlags_workaround(string[] flags) => With(true, flags.Where(flag => !string.IsNullOrEmpty(flag)).ToArray());
    }
}
