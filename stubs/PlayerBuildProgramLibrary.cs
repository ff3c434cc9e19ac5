// Stand-in for Unity's PlayerBuildProgramLibrary and BeeBuildProgramCommon: the host's side of a player build,
// its input data and its own steps through the platform's overrides, written from the WebGL program's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Bee.Core;
using Bee.NativeProgramSupport;
using BeeBuildProgramCommon;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;

namespace BeeBuildProgramCommon
{
    // The editor's input data: one JSON object holding each settings object by its class name.
    public class BuildProgramInputData(string path)
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
        private readonly JsonObject m_Data = JsonNode.Parse(File.ReadAllText(path)).AsObject();

        public T Get<T>() where T : new() => m_Data[typeof(T).Name] is JsonNode node ? node.Deserialize<T>(Options) : new T();
    }

    public class BuildProgramContext(string inputDataPath)
    {
        public BuildProgramInputData InputData { get; } = new BuildProgramInputData(inputDataPath);
    }
}

namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string DataFolder;
        public string StagingArea;
        public bool Development;
        public string CompanyName;
        public string ProductName;
    }

    public class Il2CppConfig
    {
        public string[] AdditionalCppFiles = Array.Empty<string>();
    }

    public class EditorConfig
    {
        public string UnityVersion;
        public string EditorDataPath;
        public string PlatformBuildTargetDir;
    }

    public class Plugin
    {
        public string AssetPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins = Array.Empty<Plugin>();
    }

    // Where each package of the project is resolved to, by package name.
    public class Packages
    {
        public Dictionary<string, string> ResolvedPaths = new Dictionary<string, string>();

        public NPath Resolve(string path)
        {
            var parts = path.Split('/', 3);
            return parts.Length == 3 && parts[0] == "Packages" && ResolvedPaths.TryGetValue(parts[1], out var resolved) ? $"{resolved}/{parts[2]}" : path;
        }
    }
}

namespace PlayerBuildProgramLibrary
{
    public class PlayerBuildArtifactLocationPolicy(NPath directory) : ArtifactLocationPolicy(directory);

    public static class FilesHelper
    {
        public static string ChangeWorkingDirCommand => "cd";

        public static string CopyCommand => HostPlatform.Pick("cp", "cp", "copy");

        public static NPath SetupCopyFile(NPath destination, NPath source) => CopyTool.Instance().Setup(destination, source);
    }

    public static class SevenZip
    {
        public enum CompressionFormat
        {
            Gzip
        }

        public static NPath Setup(PlayerBuildProgramBase program, CompressionFormat format, NPath output, NPath input)
        {
            Backend.Current.AddAction("SevenZip", new[] { output }, new[] { input }, $"{program.EditorConfig.EditorDataPath}/Tools/7za{HostPlatform.Exe}".InQuotes(),
                new[] { "a", $"-t{format}".ToLowerInvariant(), "-mx=9", output.InQuotes(), input.InQuotes() });
            return output;
        }
    }

    public abstract class PlayerBuildProgramBase
    {
        protected readonly BuildProgramContext m_Context;
        protected readonly NPath m_Artifacts;

        protected PlayerBuildProgramBase(string[] args)
        {
            Backend.Current = new Backend();
            m_Context = new BuildProgramContext(args[0]);
            m_Artifacts = $"Library/Bee/artifacts/{ArtifactsSubFolderName}";
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            Il2CppConfig = m_Context.InputData.Get<Il2CppConfig>();
            EditorConfig = m_Context.InputData.Get<EditorConfig>();
            Packages = m_Context.InputData.Get<Packages>();
        }

        public PlayerBuildConfig PlayerBuildConfig { get; }
        public Il2CppConfig Il2CppConfig { get; }
        public EditorConfig EditorConfig { get; }
        protected Packages Packages { get; }
        protected NPath PlatformBuildTargetDir => new NPath(EditorConfig.PlatformBuildTargetDir).MakeAbsolute();
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath Il2CppOutput => $"{m_Artifacts}/il2cppOutput";
        protected string GameAssemblyName => $"GameAssembly{GeneratedCodeLibraryExtension}";
        protected NPath LinkerToEditorData => $"{m_Artifacts}/UnityLinkerToEditorData.json";
        private NPath LinkerOutput => $"{m_Artifacts}/UnityLinkerOutput";
        private NPath Il2CppDeployDir => $"{EditorConfig.EditorDataPath}/il2cpp/build/deploy";

        protected abstract bool SupportsEngineStripping { get; }
        protected abstract bool CopyIl2CppResources { get; }
        protected abstract Func<NPath, bool> CopyIl2CppEtcFilter { get; }
        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath PlayerBackupDir { get; }
        protected abstract NPath PlayerIl2CppDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract string[] AdditionalCppFilesForIl2Cpp { get; }

        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        protected abstract NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain);

        protected abstract ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath);

        protected abstract IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null);

        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile) =>
            new[] { CopyTool.Instance().Setup($"{PlayerDataDir}/{dataRelativePath}", srcFile) };

        protected virtual ConversionSettings CreateIl2CppConversionSettings() => new ConversionSettings();

        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var settings = CreateIl2CppConversionSettings();
            NPath cppDir = $"{Il2CppOutput}/cpp";
            var sources = new NPath[] { $"{cppDir}/Il2CppCodeRegistration.cpp" };
            Backend.Current.AddAction("Il2Cpp", settings.EmitMethodMap ? sources.Append($"{cppDir}/Symbols/MethodMap.tsv").ToArray() : sources,
                new[] { LinkerOutput }, $"{Il2CppDeployDir}/il2cpp{HostPlatform.Exe}".InQuotes(),
                new[]
                {
                    "--convert-to-cpp", $"--directory={LinkerOutput.InQuotes()}", $"--generatedcppdir={cppDir.InQuotes()}",
                    $"--platform={Il2CppPlatformName}", $"--baselib-directory={BaseLibDir.InQuotes()}",
                    settings.EmitMethodMap ? "--emit-method-map" : "", settings.EnableStacktrace ? "--enable-stacktrace" : "",
                    settings.EmitNullChecks ? "--emit-null-checks" : "", settings.EnableArrayBoundsCheck ? "--enable-array-bounds-check" : ""
                });
            var generatedCode = new NativeProgram(gameAssemblyOutput.FileNameWithoutExtension) { Sources = { sources } };
            return new Il2CppSetup { ConversionResult = new ConversionResult { GeneratedCode = generatedCode } };
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            var dataFolder = new NPath(PlayerBuildConfig.DataFolder);
            var outputs = dataFolder.FilesIfExists("*", true).SelectMany(file => SetupPlayerDataFile(file.RelativeTo(dataFolder), file)).ToList();
            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
                outputs.AddRange(SetupCopyPlugin(Packages.Resolve(plugin.AssetPath), $"{PlayerPluginsDir}/{new NPath(plugin.AssetPath).FileName}", plugin));
            outputs.Add(SetupUnityLinker());
            outputs.Add(SetupGameAssembly());
            if (CopyIl2CppResources)
            {
                NPath monoDir = $"{EditorConfig.EditorDataPath}/MonoBleedingEdge";
                outputs.AddRange(monoDir.FilesIfExists("*", true).Where(CopyIl2CppEtcFilter)
                    .SelectMany(file => SetupPlayerDataFile($"{PlayerIl2CppDataDir}/{file.RelativeTo(monoDir)}", file)));
            }
            return outputs;
        }

        private NPath SetupUnityLinker()
        {
            NPath assemblies = $"{PlayerBuildConfig.StagingArea}/Data/Managed";
            Backend.Current.AddAction("UnityLinker", new[] { LinkerOutput, LinkerToEditorData }, new[] { assemblies },
                $"{Il2CppDeployDir}/UnityLinker{HostPlatform.Exe}".InQuotes(),
                new[]
                {
                    $"--assembly-folder={assemblies.InQuotes()}", $"--out={LinkerOutput.InQuotes()}", $"--platform={Il2CppPlatformName}", $"--architecture={LinkerArchitecture}",
                    $"--include-directory={BaseLibDir.InQuotes()}", $"--editor-data-file={LinkerToEditorData.InQuotes()}",
                    SupportsEngineStripping ? "--enable-engine-module-stripping" : ""
                });
            return LinkerToEditorData;
        }

        private NPath SetupGameAssembly()
        {
            NPath gameAssemblyOutput = $"{Il2CppOutput}/build/{GameAssemblyName}";
            var generatedCode = SetupIl2Cpp(gameAssemblyOutput).ConversionResult.GeneratedCode;
            var toolchain = GetIl2CppToolChain(MakePlatformBuildLogic(new EnvironmentData()), new Architecture(), null, null);
            generatedCode.SetupSpecificConfiguration(new NativeProgramConfiguration(CodeGen.Release, toolchain, lump: true),
                Il2CppNativeProgramFormatFor(toolchain), gameAssemblyOutput.Parent);
            return gameAssemblyOutput;
        }
    }
}
