/*
 * Builds the Bee build graph for a WebGL player: IL2CPP output and the engine modules are linked
 * with Emscripten, and the resulting files are renamed, compressed and copied into the
 * destination's Build folder. Each generated file goes through SetupPostProcessBuildFile, which
 * records its final name in m_BuildOutputFiles under a key derived from its suffix.
 * SetupLoaderAndTemplate later reads those names and passes them as preprocessor variables into
 * the loader and the HTML template. For that reason SetupPlayerBuild has to fully enumerate the
 * executable and data steps before it runs the loader and template step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NiceIO;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Emscripten;
using Bee.Tools;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.WebGL;
using Unity.IL2CPP.Api;
using static Bee.Tools.EnumerableExtensions;
using static NiceIO.NiceIOExtensions;
using SevenZip = PlayerBuildProgramLibrary.SevenZip;
using BeeBuildProgramCommon;
using WebGLPlayerBuildProgram.Data;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;

namespace WebGLPlayerBuildProgram
{
    public class WebGLPlayer : PlayerBuildProgramBase
    {
        private NPath WebGLBuildToolsDir => $"{PlatformBuildTargetDir}/BuildTools";

        protected override bool SupportsEngineStripping => true;

        protected override bool CopyIl2CppResources => WebGlConfig.useEmbeddedResources;

        protected override Func<NPath, bool> CopyIl2CppEtcFilter => path => path.ToString().EndsWith("etc/mono/4.0/machine.config");

        protected override string ArtifactsSubFolderName => "WebGL";
        /// <summary>
        /// Used only by GetOutputFilePath to turn file contents into hex names when
        /// nameFilesAsHashes is set.
        /// </summary>
        private HashAlgorithm m_Hash = MD5.Create();
        /// <summary>
        /// Used both for GeneratedCodeLibraryExtension and for the Emscripten toolchain, so IL2CPP
        /// output and the toolchain agree on the ".a" static library suffix.
        /// </summary>
        private string _emscriptenStaticLibraryExtension = "a";
        private EmscriptenSdk m_EmscriptenSDK;

        private WebGLPlayerBuildConfig WebGlConfig { get; }
        protected override NPath BurstPluginSourcePath => null;

        public WebGLPlayer(string[] args) : base(args)
        {
            // Places each program's artifacts under m_Artifacts/<program name>/<configuration
            // identifier>.
            ArtifactLocationPolicy.Factory = (program, configuration) => new PlayerBuildArtifactLocationPolicy($"{m_Artifacts}/{program.Name}/{configuration.Identifier}");
            WebGlConfig = m_Context.InputData.Get<WebGLPlayerBuildConfig>();
            // useWasm chooses the architecture that the SDK, the toolchain and the linker flags
            // all share.
            EmscriptenArchitecture architecture = WebGlConfig.useWasm ? EmscriptenArchitecture.Wasm : EmscriptenArchitecture.AsmJs;

            var hostEmscriptenDir = HostPlatform.Pick(
                $"{WebGLBuildToolsDir}/Emscripten-linux-x64",
                $"{WebGLBuildToolsDir}/Emscripten-mac-x64",
                $"{WebGLBuildToolsDir}/Emscripten-win-x64");
            // If the host-specific SDK folder is missing, falls back to BuildTools/Emscripten; all
            // three Pick branches give the same path, so the fallback does not depend on the host.
            string emscriptenDir = Directory.Exists(hostEmscriptenDir) ?
                hostEmscriptenDir :
                HostPlatform.Pick(
                $"{WebGLBuildToolsDir}/Emscripten",
                $"{WebGLBuildToolsDir}/Emscripten",
                $"{WebGLBuildToolsDir}/Emscripten");

            m_EmscriptenSDK = new EmscriptenSdk(emscriptenDir, architecture);
        }

        /// <summary>
        /// With a DestinationPath of "out/MyGame", this is "out/MyGame/Build/MyGame";
        /// GetOutputFilePath and the loader path add suffixes to it.
        /// </summary>
        private NPath PlayerBuildFilesBasePath =>
            $"{DestinationPath}/Build/{DestinationPath.FileName}";

        protected override NPath PlayerDataDir => PlayerBuildConfig.DestinationPath;

        protected override NPath PlayerPluginsDir => null;

        protected override NPath PlayerBackupDir => null;
        protected override NPath PlayerIl2CppDataDir => "Il2CppData";

        protected override NPath PlayerLibDir => null;

        protected override NPath BaseLibDir =>
            $"{PlatformBuildTargetDir}/Variations/{VariationsPathName()}/";

        protected override NPath GeneratedCodeLibraryExtension => "." + _emscriptenStaticLibraryExtension;

        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new WebGLBuildLogic(data, m_EmscriptenSDK);

        protected override NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.StaticLibraryFormat;

        protected override string Il2CppPlatformName => "WebGL";

        protected override string LinkerArchitecture => "EmscriptenJavaScript";

        /// <summary>
        /// Maps source file paths to their paths inside the packed data file. SetupPlayerDataFile
        /// fills it, SetupAssembleData adds two resource files, and then DataAssembler consumes it.
        /// A second entry with the same source path replaces the first.
        /// </summary>
        private Dictionary<string, string> m_DataFiles = new Dictionary<string, string>();
        /// <summary>
        /// Maps a suffix key such as "data", "wasm", "framework.js", "worker.js" or "symbols.json"
        /// to the final output path. GetOutputFilePath writes it and GetPreprocessorArguments reads
        /// it.
        /// </summary>
        private Dictionary<string, NPath> m_BuildOutputFiles = new Dictionary<string, NPath>();
        /// <summary>
        /// Null until the first lookup, then a cached list of paths (relative to StreamingAssets)
        /// read from the preload manifest.
        /// </summary>
        private NPath[] synchronousEntitiesFiles = null;

        private bool ShouldMakeStreamingAssetsFileSynchronouslyAvailable(NPath file)
        {
            // Reads the manifest at most once. It sits two levels above DataFolder, with one path
            // per line; if the file is missing, the cache is an empty array and every lookup
            // returns false.
            if (synchronousEntitiesFiles == null)
            {
                var preloadedStreamingAssetsFile = new NPath(PlayerBuildConfig.DataFolder).Parent.Parent.Combine(new NPath("WebGLPreloadedStreamingAssets.manifest")).ToString();
                synchronousEntitiesFiles = File.Exists(preloadedStreamingAssetsFile) ? Array.ConvertAll(File.ReadAllLines(preloadedStreamingAssetsFile), f => new NPath(f)) : new NPath[0];
            }

            return synchronousEntitiesFiles.IndexOf(file) != -1;
        }

        /// <summary>
        /// Decides how each player data file reaches the browser. Files outside StreamingAssets are
        /// packed into the data file under their data-relative path. StreamingAssets files listed
        /// in the preload manifest are packed under /vfs_streamingassets/&lt;relative path&gt;. Any
        /// other StreamingAssets file is passed to the base implementation. The first two cases
        /// return no output paths because the packing happens later in SetupAssembleData.
        /// </summary>
        protected override IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            if (!dataRelativePath.IsChildOf("StreamingAssets"))
            {
                m_DataFiles[srcFile.ToString()] = dataRelativePath.ToString();
                return Array.Empty<NPath>();
            }

            // The manifest lists paths relative to StreamingAssets, so the prefix is removed
            // before the lookup; "StreamingAssets/a/b.bin" becomes "a/b.bin".
            var streamingAssetsRelative = dataRelativePath.RelativeTo(new NPath("StreamingAssets"));

            if (ShouldMakeStreamingAssetsFileSynchronouslyAvailable(streamingAssetsRelative))
            {
                m_DataFiles[srcFile.ToString()] = new NPath("/vfs_streamingassets").Combine(streamingAssetsRelative).ToString();
                return Array.Empty<NPath>();
            }

            return base.SetupPlayerDataFile(dataRelativePath, srcFile);
        }

        protected override ConversionSettings CreateIl2CppConversionSettings()
        {
            var conversionSettings = base.CreateIl2CppConversionSettings();
            conversionSettings.EmitMethodMap = true;
            // The checks below depend on the enum order: FullWithoutStacktrace and every later
            // value turn on null and bounds checks, while stack traces are on only for
            // FullWithStacktrace.
            conversionSettings.EnableStacktrace = WebGlConfig.exceptionMode == WebGLExceptionSupport.FullWithStacktrace;
            conversionSettings.EmitNullChecks = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;
            conversionSettings.EnableArrayBoundsCheck = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;
            return conversionSettings;
        }

        /// <summary>
        /// Plugins are never copied as loose files. SetupPlayerExecutable links jslib, bc and a
        /// plugins into the executable, and SetupAssembleFramework folds jspre plugins into the
        /// framework script.
        /// </summary>
        protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            yield break;
        }

        protected override Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var setup = base.SetupIl2Cpp(gameAssemblyOutput);

            // Extra C++ files from the IL2CPP config are resolved through Packages, added as
            // sources outside lumping, and compiled with UNITY_WEBGL=1 defined for each file.
            var additionalCppFiles = Il2CppConfig.AdditionalCppFiles.Select((p) => Packages.Resolve(p));
            setup.ConversionResult.GeneratedCode.Sources.Add(additionalCppFiles);
            setup.ConversionResult.GeneratedCode.NonLumpableFiles.Add(additionalCppFiles);
            setup.ConversionResult.GeneratedCode.PerFileDefines.Add("UNITY_WEBGL=1", additionalCppFiles);
            return setup;
        }

        /// <summary>
        /// Hands the base class no extra files; the configured additional C++ files are added in
        /// SetupIl2Cpp instead.
        /// </summary>
        protected override string[] AdditionalCppFilesForIl2Cpp => Array.Empty<string>();

        /// <summary>
        /// Builds the modules folder name from flags in a fixed order. Development with threads
        /// gives "modules_development_mt". Non-development with optimizeForSize gives
        /// "modules_optsize". The "_optsize" suffix is never added in development builds.
        /// </summary>
        private string ModulesPathName()
        {
            string variant = "modules";
            if (PlayerBuildConfig.Development)
                variant += "_development";
            if (WebGlConfig.threadsSupport)
                variant += "_mt";
            if (!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize)
            {
                variant += "_optsize";
            }
            return variant;
        }

        /// <summary>
        /// Uses the same rules as ModulesPathName but starts from "development" or
        /// "nondevelopment"; non-development with threads and optimizeForSize gives
        /// "nondevelopment_mt_optsize".
        /// </summary>
        private string VariationsPathName()
        {
            string variant = PlayerBuildConfig.Development ? "development" : "nondevelopment";
            if (WebGlConfig.threadsSupport)
                variant += "_mt";
            if (!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize)
            {
                variant += "_optsize";
            }
            return variant;
        }

        /// <summary>
        /// Every call returns a new toolchain built from the same SDK and thread setting, so the
        /// player link and IL2CPP compilation use matching configurations.
        /// </summary>
        private EmscriptenToolchain CreateToolchain() =>
            new EmscriptenToolchain(
                m_EmscriptenSDK,
                _emscriptenStaticLibraryExtension,
                multithreading: WebGlConfig.threadsSupport ? EmscriptenMultithreadingMode.Enabled : EmscriptenMultithreadingMode.Disabled
            );

        /// <summary>
        /// Declares the Emscripten link of the player as a NativeProgram and yields the
        /// post-processed path of each file the link deploys. The libraries are engine JS
        /// libraries, pre-js scripts, the IL2CPP static library, the engine modules and the
        /// plugins.
        /// </summary>
        private IEnumerable<NPath> SetupPlayerExecutable()
        {
            var webGLLibDir = (NPath) $"{WebGLBuildToolsDir}/lib";
            var webGLPreJsDir = (NPath) $"{WebGLBuildToolsDir}/prejs";
            NPath webGLModulesDir;
            // An empty modulesDirectory selects the prebuilt variant folder from ModulesPathName;
            // a relative one is resolved under BuildTools, and an absolute one is used unchanged.
            if (string.IsNullOrEmpty(WebGlConfig.modulesDirectory))
            {
                webGLModulesDir = $"{webGLLibDir}/{ModulesPathName()}/";
            }
            else
            {
                webGLModulesDir = WebGlConfig.modulesDirectory;
                if (webGLModulesDir.IsRelative)
                {
                    webGLModulesDir = $"{WebGLBuildToolsDir}/{webGLModulesDir}";
                }
            }

            var pluginPaths = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => Packages.Resolve(plugin.AssetPath));

            var jslibPlugins = pluginPaths.Where(p => p.Extension == "jslib").ToArray();
            var staticLibPlugins = pluginPaths.Where(p => p.Extension == "bc" || p.Extension == "a").ToArray();

            var playerExecutable = new NativeProgram("build")
            {
                Libraries =
                {
                    webGLLibDir.FilesIfExists("*.js").Select(path => new JavascriptLibrary(path)),
                    new PreJsLibrary($"{WebGLBuildToolsDir}/UserJsprePlaceholder.js"),
                    webGLPreJsDir.FilesIfExists("*.js").Select(path => new PreJsLibrary(path)),
                    new StaticLibrary($"{Il2CppOutput}/build/{GameAssemblyName}"),
                    webGLModulesDir.FilesIfExists("*.bc").Select(path => new StaticLibrary(path)),
                    webGLModulesDir.FilesIfExists("*.a").Select(path => new StaticLibrary(path)),
                    jslibPlugins.Select(path => new JavascriptLibrary(path)),
                    staticLibPlugins.Select(path => new StaticLibrary(path))
                }
            };
            // Turns off leaf input caching for this program.
            playerExecutable.SupportLeafInputCaching.Add(false);

            // With no exception support, an extra pre-js script is linked;
            // DISABLE_EXCEPTION_CATCHING is set to "1" further down under the same condition.
            if (WebGlConfig.exceptionMode == WebGLExceptionSupport.None)
                playerExecutable.Libraries.Add(new PreJsLibrary($"{WebGLBuildToolsDir}/ExceptionLogger.js"));
            // Link-time optimization is enabled only for non-development builds that optimize for
            // size or speed.
            playerExecutable.CompilerSettingsForEmscripten().Add(compiler => compiler.WithLinkTimeOptimization(enable: !PlayerBuildConfig.Development && (WebGlConfig.optimizeForSize || WebGlConfig.optimizeForSpeed)));
            playerExecutable.CompilerSettingsForEmscripten().Add(compiler => compiler.WithMultithreading_Compiler(WebGlConfig.threadsSupport ? EmscriptenMultithreadingMode.Enabled : EmscriptenMultithreadingMode.Disabled));
            // The optimization level is "1" in development; otherwise it is "s" for size, "3" for
            // speed, or "2" when neither flag is set. A symbol map is emitted only for
            // non-development builds with External debug symbols, and profiling names only with
            // Embedded ones. With growth mode No, MAXIMUM_MEMORY equals initialMemorySize, so the
            // heap size is fixed.
            playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                .WithMemoryInitFile(!WebGlConfig.useWasm)
                .WithOptLevel(PlayerBuildConfig.Development ? "1" : WebGlConfig.optimizeForSize ? "s" : WebGlConfig.optimizeForSpeed ? "3" : "2")
                .WithDebugLevel(PlayerBuildConfig.Development ? "2" : "0")
                .WithOutputEol(EmscriptenLineEndingsMode.LF)
                .WithNoExitRuntime(true)
                .WithEmitSymbolMap(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.External)
                .WithEnableProfiling(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.Embedded)
                .WithExportedRuntimeMethods(
                    "addRunDependency",
                    "removeRunDependency",
                    "FS_createPath",
                    "FS_createDataFile",
                    "ccall",
                    "cwrap",
                    "stackTrace"
                )
                .WithMultithreading_Linker(WebGlConfig.threadsSupport ? EmscriptenMultithreadingMode.Enabled : EmscriptenMultithreadingMode.Disabled)
                .WithEmscriptenSetting("FULL_ES3", "1")
                .WithEmscriptenSetting("MAX_WEBGL_VERSION", "2")
                .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_LOCATION", "1")
                .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_BINDING", "1")
                .WithEmscriptenSetting("DYNCALLS", "1")
                .WithEmscriptenSetting("DISABLE_EXCEPTION_CATCHING", WebGlConfig.exceptionMode == WebGLExceptionSupport.None ? "1" : "0")
                .WithEmscriptenSetting("INITIAL_MEMORY", WebGlConfig.useWasm ? $"{WebGlConfig.initialMemorySize:D}" : $"{WebGlConfig.totalMemory:D}")
                .WithEmscriptenSetting("MAXIMUM_MEMORY", WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.No ? $"{WebGlConfig.initialMemorySize:D}" : $"{WebGlConfig.maximumMemorySize:D}")
                .WithEmscriptenSetting("ALLOW_MEMORY_GROWTH", WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.No ? "0" : "1")
                .WithEmscriptenSetting("ASSERTIONS", PlayerBuildConfig.Development ? "1" : "0")
                .WithEmscriptenSetting("MODULARIZE", "1")
                .WithEmscriptenSetting("EXPORT_NAME", "unityFramework")
                .WithEmscriptenSetting("ENVIRONMENT", WebGlConfig.threadsSupport ? "web,worker" : "web")
                .WithCustomFlags_workaround(new[] {"-lidbfs.js"}));
            // Name demangling support is added only to development builds.
            if (PlayerBuildConfig.Development)
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker.WithEmscriptenSetting("DEMANGLE_SUPPORT", "1"));
            // PROXY_TO_PTHREAD is "1" only when modulesDirectory is exactly
            // "lib/modules_testing_mt"; otherwise it is "0".
            if (WebGlConfig.threadsSupport)
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                    .WithEmscriptenSetting("PTHREAD_POOL_SIZE", "8")
                    .WithEmscriptenSetting("PROXY_TO_PTHREAD", (WebGlConfig.modulesDirectory == "lib/modules_testing_mt") ? "1" : "0"));

            // Only Linear and Geometric add step settings; growth mode No adds nothing here.
            if (WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.Linear)
            {
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker =>
                    linker.WithEmscriptenSetting("MEMORY_GROWTH_LINEAR_STEP", $"{WebGlConfig.linearMemoryGrowthStep:D}"));
            }
            else if (WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.Geometric)
            {
                playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker =>
                    linker.WithEmscriptenSetting("MEMORY_GROWTH_GEOMETRIC_STEP", $"{WebGlConfig.geometricMemoryGrowthStep}")
                          .WithEmscriptenSetting("MEMORY_GROWTH_GEOMETRIC_CAP", $"{WebGlConfig.memoryGeometricGrowthCap:D}"));
            }

            // User linker arguments are added last, after every other linker setting.
            playerExecutable.DynamicLinkerSettingsForEmscripten().Add(linker => linker
                .WithCustomFlags_workaround(new []{WebGlConfig.emscriptenLinkerArgs}));

            var toolchain = CreateToolchain();

            var exeFormat = new EmscriptenExecutableFormat(toolchain, "js");
            // Release code generation with lumping, written in the "js" executable format.
            var playerDeployed = playerExecutable.SetupSpecificConfiguration(new NativeProgramConfiguration(CodeGen.Release, toolchain, lump: true), exeFormat);

            // Routes each linked file by suffix. Symbol files are demangled into a symbols.json,
            // build.js is wrapped into framework.js, and every other file is post-processed as it
            // is. Each route ends in SetupPostProcessBuildFile, which records the key that
            // GetPreprocessorArguments reads.
            foreach (var path in playerDeployed.Paths)
            {
                // Process game build output
                if (path.FileName.EndsWith("js.symbols") || path.FileName.EndsWith("js.symbols.stripped"))
                    yield return SetupPostProcessBuildFile(SetupSymbolStripping(path));
                else if (path.FileName.EndsWith("build.js"))
                    yield return SetupPostProcessBuildFile(SetupAssembleFramework(path));
                else
                    yield return SetupPostProcessBuildFile(path);
            }
        }

        /// <summary>
        /// Ignores the given platform, architecture and paths and returns the same kind of
        /// Emscripten toolchain used for the player link.
        /// </summary>
        protected override ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            return CreateToolchain();
        }

        string PreprocessorArgument(string variable, string value)
        {
            // Replace sequences that could break preprocessing as string literals.
            var escaped = new StringBuilder();
            foreach (var c in value)
            {
                if (c >= '0' && c <= '9' ||
                    c >= 'a' && c <= 'z' ||
                    c >= 'A' && c <= 'Z' ||
                    c == ' ' || c == '.' || c == '/')
                    escaped.Append(c);
                else
                    escaped.Append("\\" + ((c < 256) ? "x" : "u") + ((int)c).ToString((c < 256) ? "x2" : "x4"));
            }

            return $" \"{variable}='{escaped}'\"";
        }

        /// <summary>
        /// A boolean is written unquoted as true or false, for example  "USE_WASM=true".
        /// </summary>
        string PreprocessorArgument(string variable, bool value)
        {
            return $" \"{variable}={(value ? "true" : "false")}\"";
        }

        string PreprocessorArgument(string variable, int value)
        {
            return $" \"{variable}={value}\"";
        }

        /// <summary>
        /// Adds a build action that runs Preprocess.js under the SDK's Node in the BuildTools
        /// folder and writes destination. The output path is made absolute because the command
        /// changes the working directory first. The arguments parameter is a prebuilt string of
        /// PreprocessorArgument tokens and is added as one argument.
        /// </summary>
        NPath SetupPreprocessJSFile(NPath source, NPath destination, NPath webglIncludes, bool minify, string arguments)
        {
            Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "PreprocessJS",
                DisplayName = $"Preprocessing JavaScript {destination.FileName}",
                Outputs = { destination },
                Inputs = { source },

                Command = $"{FilesHelper.ChangeWorkingDirCommand} {WebGLBuildToolsDir.InQuotes()} && {m_EmscriptenSDK.NodeExe.InQuotes()}",
                Arguments =
                {
                    $"{WebGLBuildToolsDir}/Preprocess.js".InQuotes(),
                    PreprocessorArgument("locals.cwd", WebGLBuildToolsDir.ToString()),
                    PreprocessorArgument("locals.inputPath", source.ToString()),
                    PreprocessorArgument("locals.outputPath", destination.MakeAbsolute().ToString()),
                    PreprocessorArgument("locals.webglIncludes", webglIncludes.ToString()),
                    PreprocessorArgument("locals.minifyOutput", minify),
                    arguments,
                }
            });
            return destination;
        }

        /// <summary>
        /// Adds the two built-in resource files to m_DataFiles and packs everything into
        /// webgl.data. That file's "data" suffix becomes the key read by GetPreprocessorArguments.
        /// </summary>
        IEnumerable<NPath> SetupAssembleData()
        {
            m_DataFiles[$"{WebGLBuildToolsDir}/data/unity_default_resources"] =
                "Resources/unity_default_resources";
            m_DataFiles[PlayerBuildConfig.StagingArea + "/Data/Resources/unity_builtin_extra"] =
                "Data/Resources/unity_builtin_extra";

            var dataTmp = new DataAssembler().Setup($"{m_Artifacts}/webgl.data", m_DataFiles);

            yield return SetupPostProcessBuildFile(dataTmp);
        }

        NPath SetupCompressAndMarkBrotli(NPath input, NPath output)
        {
            // Picks the brotli binary for the host OS from BuildTools/Brotli.
            var brotli = (NPath) $"{WebGLBuildToolsDir}/Brotli/{HostPlatform.Pick("linux_x86_64", "macos", "win_x86_64")}/brotli{HostPlatform.Exe}";
            Backend.Current.AddAction(
                actionName: "Brotli",
                targetFiles: new[] { output },
                inputs: new[] { input },
                executableStringForDisplay: brotli.InQuotes(),
                commandLineArguments: new string[]{"-o", output.InQuotes(), "-i", input.InQuotes(),
                    "--comment", "\"UnityWeb Compressed Content (brotli)\""},
                allowUnwrittenOutputFiles: true
            );

            return output;
        }

        NPath SetupCompressAndMarkGzip(NPath input, NPath output)
        {
            // Gzip output goes to an intermediate "<input>.unmarked" file, and GzipMarker then
            // writes the final output from it.
            var tmp = SevenZip.Setup(this, SevenZip.CompressionFormat.Gzip, $"{input}.unmarked", input);
            return GzipMarker.Setup(tmp, output);
        }

        /// <summary>
        /// Development builds are always copied uncompressed. Otherwise Brotli or Gzip compress the
        /// file, and any other format, such as Disabled, falls through to a plain copy. These
        /// conditions match GetBuildExtension, so a file's suffix matches its contents.
        /// </summary>
        NPath SetupCompression(NPath input, NPath output)
        {
            if (!PlayerBuildConfig.Development &&
                WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
            {
                return SetupCompressAndMarkBrotli(input, output);
            }
            else if (!PlayerBuildConfig.Development &&
                     WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
            {
                return SetupCompressAndMarkGzip(input, output);
            }
            return CopyTool.Instance().Setup(output, input);
        }

        /// <summary>
        /// Returns "" for development or disabled compression. decompressionFallback takes
        /// precedence over the format, so Gzip and Brotli both get the fallback suffix. Otherwise
        /// Gzip gives ".gz" and Brotli gives ".br". Any other format value throws.
        /// </summary>
        private string GetBuildExtension()
        {
            if (PlayerBuildConfig.Development ||
               WebGlConfig.compressionFormat == WebGLCompressionFormat.Disabled)
                return "";
            if (WebGlConfig.decompressionFallback)
                return ".unityweb";
            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return ".gz";
            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return ".br";
            throw new System.IO.InvalidDataException($"Unknown WebGL compression format: '{WebGlConfig.compressionFormat}'");
        }

        /// <summary>
        /// Maps a build file to its final path and records it in m_BuildOutputFiles. With base
        /// "out/MyGame/Build/MyGame", "build.wasm" and non-development Gzip without fallback, the
        /// result is "out/MyGame/Build/MyGame.wasm.gz" under key "wasm". Names ending in worker.js,
        /// framework.js or symbols.json keep that compound suffix as their key.
        /// </summary>
        private NPath GetOutputFilePath(NPath path)
        {
            string extension;
            if (path.FileName.EndsWith("worker.js"))
                extension = "worker.js";
            else if (path.FileName.EndsWith("framework.js"))
                extension = "framework.js";
            else if (path.FileName.EndsWith("symbols.json"))
                extension = "symbols.json";
            else
                extension = path.Extension;

            NPath dest = $"{PlayerBuildFilesBasePath}.{extension}";

            // The hashed name is the MD5 hex digest (32 characters) of the file's bytes, or of the
            // key text if the file does not exist yet. It keeps only the last extension, so
            // "x.framework.js" becomes "<hash>.js".
            if (WebGlConfig.nameFilesAsHashes)
            {
                var bytes = path.Exists() ? path.ReadAllBytes() : Encoding.UTF8.GetBytes(extension);
                var fileName = string.Join(string.Empty, Array.ConvertAll(m_Hash.ComputeHash(bytes), b => b.ToString("x2")));
                dest = $"{dest.Parent}/{fileName}.{path.Extension}";
            }

            dest = $"{dest}{GetBuildExtension()}";
            // A later file with the same key replaces the earlier entry.
            m_BuildOutputFiles[extension] = dest;
            
            return dest;
        }
        
        // Minor note. Technically, this is not build postprocessing.We use "build pipeline"
        // term to distinguish between Bee building the WebGL player and compressing / renaming / etc
        // build artefacts.
        private NPath SetupPostProcessBuildFile(NPath path)
        {
            // The name must be registered before compression is set up, because SetupCompression
            // writes straight to the registered path.
            var dest = GetOutputFilePath(path);
            return SetupCompression(path, dest);
        }

        private NPath SetupSymbolStripping(NPath symbolsPath)
        {
            // Extracts the minification map, copies it to the symbols.json path, and runs
            // Demangle.js on that copy in place. For "build.js.symbols" the output is
            // "build.js.symbols.json", which GetOutputFilePath then files under "symbols.json".
            var extractedMinificationMap = MinificationMapExtractor.Setup(symbolsPath, $"{symbolsPath}.minificationMap");

            NPath strippedSymbols = $"{symbolsPath.Parent}/{symbolsPath.FileNameWithoutExtension}.symbols.json";
            NPath demangleScript = $"{WebGLBuildToolsDir}/Demangle.js";

            Backend.Current.AddShellCommandAction(new ShellCommandArgs
            {
                Name = "Demangle",
                DisplayName = "Extracting symbol map",
                Outputs = { strippedSymbols },
                Inputs = { demangleScript, extractedMinificationMap },

                Command = $"{FilesHelper.CopyCommand} {extractedMinificationMap.InQuotes(SlashMode.Native)} {strippedSymbols.InQuotes(SlashMode.Native)} " +
                    $"&& {FilesHelper.ChangeWorkingDirCommand} {WebGLBuildToolsDir.InQuotes(SlashMode.Native)} && {m_EmscriptenSDK.NodeExe.InQuotes(SlashMode.Native)}",
                Arguments =
                {
                    demangleScript.InQuotes(),
                    strippedSymbols.MakeAbsolute().InQuotes(),
                }
            });

            return strippedSymbols;
        }

        private NPath SetupAssembleFramework(NPath source)
        {
            // "build.js" gives "build.framework.js"; jspre plugins are combined into it, and the
            // thread flag is passed along.
            var framework = $"{source.Parent}/{source.FileNameWithoutExtension}.framework.js";
            var plugins = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => Packages.Resolve(plugin.AssetPath)).Where(path => path.Extension == "jspre").ToArray();

            return FrameworkAssembler.Setup(WebGlConfig.threadsSupport, framework, source, plugins);
        }

        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            // Each ToList forces the lazy setup to run in this order. The executable and data
            // steps must fill m_BuildOutputFiles before SetupLoaderAndTemplate reads it, or the
            // dictionary lookups there would throw.
            var il2cppOutput = base.SetupPlayerBuild().ToList();
            var executable = SetupPlayerExecutable().ToList();
            var editor = SetupEditorBuildOutput().ToList();
            var project = SetupAssembleData().ToList();
            var integrationResult = SetupLoaderAndTemplate().ToList();
            
            // Every post-processing step should depend on WebGL build steps
            foreach (var file in integrationResult)
            {
                // Makes each loader and template output depend on every executable output, and
                // treats it as out of date whenever it is missing.
                Backend.Current.AddDependency(file, executable, DependencyKind.AlwaysOutOfDateWhenMissing);
            }
            
            return il2cppOutput.Concat(executable).Concat(editor).Concat(project).Concat(integrationResult);
        }

        IEnumerable<NPath> SetupLoaderAndTemplate()
        {
            var webGLIncludesPath = new NPath($"{WebGLBuildToolsDir}/WebGLTemplates/WebGLIncludes");
            var loaderPath = new NPath($"{PlayerBuildFilesBasePath}.loader.js");
            // The loader and every preprocessed template file share one argument string, built
            // from the output names registered earlier.
            var preprocessorArguments = GetPreprocessorArguments(loaderPath);
            // The loader is minified except in development builds.
            yield return SetupPreprocessJSFile("UnityLoader/UnityLoader.js".ToNPath(), loaderPath,
                            webGLIncludesPath, minify: !PlayerBuildConfig.Development, preprocessorArguments);

            var templateDir = (NPath)WebGlConfig.templatePath;

            // Walks the template folder recursively and mirrors it under DestinationPath.
            // thumbnail.png and .meta files are skipped, text-like files are preprocessed without
            // minifying, and anything else is copied as it is.
            foreach (var sourceFile in templateDir.Files(true))
            {
                var relativePath = sourceFile.RelativeTo(templateDir);
                var dest = $"{DestinationPath}/{relativePath}";
                if (sourceFile.FileName == "thumbnail.png")
                {
                    continue;
                }

                switch (sourceFile.Extension)
                {
                    case "html":
                    case "php":
                    case "css":
                    case "js":
                    case "json":
                    case "webmanifest":
                        yield return SetupPreprocessJSFile(sourceFile, dest, webGLIncludesPath, false, preprocessorArguments);
                        break;
                    case "meta":
                        break;
                    default:
                        yield return CopyTool.Instance().Setup(dest, sourceFile);
                        break;
                }
            }

            // The background image keeps its file name and goes into Build next to the other
            // outputs, matching BACKGROUND_FILENAME.
            if (!string.IsNullOrEmpty(WebGlConfig.backgroundImage))
            {
                var backgroundImgPath = new NPath(WebGlConfig.backgroundImage);
                yield return CopyTool.Instance().Setup($"{DestinationPath}/Build/{backgroundImgPath.FileName}", backgroundImgPath);
            }
        }

        /// <summary>
        /// Every lookup uses the indexer, so it throws if the key was never registered. Worker,
        /// code and symbols names are looked up only when threads, wasm or non-development External
        /// symbols make those files exist, and are empty otherwise.
        /// </summary>
        string GetPreprocessorArguments(NPath loaderPath)
        {
            var dataFileName = m_BuildOutputFiles["data"].FileName;
            var frameworkFileName = m_BuildOutputFiles["framework.js"].FileName;
            var workerFileName = WebGlConfig.threadsSupport ? m_BuildOutputFiles["worker.js"].FileName : "";
            var codeFileName = WebGlConfig.useWasm ? m_BuildOutputFiles["wasm"].FileName : "";
            var symbolsFileName = !PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.External ? m_BuildOutputFiles["symbols.json"].FileName : "";
            var backgroundImageFilename = !string.IsNullOrEmpty(WebGlConfig.backgroundImage) ? new NPath(WebGlConfig.backgroundImage).FileName : "";

            var args = "";
            args += PreprocessorArgument("COMPANY_NAME", PlayerBuildConfig.CompanyName);
            args += PreprocessorArgument("PRODUCT_NAME", PlayerBuildConfig.ProductName);
            args += PreprocessorArgument("PRODUCT_VERSION", WebGlConfig.bundleVersion);
            args += PreprocessorArgument("WIDTH", WebGlConfig.defaultWebScreenWidth);
            args += PreprocessorArgument("HEIGHT", WebGlConfig.defaultWebScreenHeight);
            args += PreprocessorArgument("SPLASH_SCREEN_STYLE", WebGlConfig.splashScreenStyle);
            args += PreprocessorArgument("BACKGROUND_COLOR", WebGlConfig.backgroundColor);
            args += PreprocessorArgument("DATA_FILENAME", dataFileName);
            args += PreprocessorArgument("FRAMEWORK_FILENAME", frameworkFileName);
            args += PreprocessorArgument("WORKER_FILENAME", workerFileName);
            args += PreprocessorArgument("CODE_FILENAME", codeFileName);
            args += PreprocessorArgument("MEMORY_FILENAME", "");
            args += PreprocessorArgument("SYMBOLS_FILENAME", symbolsFileName);
            args += PreprocessorArgument("BACKGROUND_FILENAME", backgroundImageFilename);
            args += PreprocessorArgument("USE_WASM", WebGlConfig.useWasm);
            args += PreprocessorArgument("USE_THREADS", WebGlConfig.threadsSupport);
            args += PreprocessorArgument("USE_WEBGL_1_0", WebGlConfig.useWebGL10);
            args += PreprocessorArgument("USE_WEBGL_2_0", WebGlConfig.useWebGL20);
            // The power preference is passed as its integer enum value.
            args += PreprocessorArgument("WEBGL_POWER_PREFERENCE", (int)WebGlConfig.powerPreference);
            args += PreprocessorArgument("USE_DATA_CACHING", WebGlConfig.dataCaching);
            // Holds the compression format name, such as "Gzip", only for non-development builds
            // with fallback; otherwise it is empty.
            args += PreprocessorArgument("DECOMPRESSION_FALLBACK", !PlayerBuildConfig.Development && WebGlConfig.decompressionFallback ? $"{WebGlConfig.compressionFormat}" : "");
            args += PreprocessorArgument("DEVELOPMENT_PLAYER", PlayerBuildConfig.Development);
            args += PreprocessorArgument("UNITY_VERSION", EditorConfig.UnityVersion);
            args += PreprocessorArgument("SHOW_DIAGNOSTICS", WebGlConfig.showDiagnostics);
            args += PreprocessorArgument("CLOSE_ON_QUIT", WebGlConfig.isTestRun);
            // Custom template keys come after the built-in variables and are escaped in the same
            // way.
            foreach (var templateCustomKey in WebGlConfig.templateCustomKeys)
                args += PreprocessorArgument(templateCustomKey.key, templateCustomKey.value);
            args += PreprocessorArgument("LOADER_FILENAME", loaderPath.FileName);

            return args;
        }

        IEnumerable<NPath> SetupEditorBuildOutput()
        {
            // Create dir for the editor build info
            yield return FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/" + LinkerToEditorData.FileName, LinkerToEditorData);

            // These files are needed for converting symbol addresses in the emscripten output file to managed method names.
            var symbolMapFile = (NPath) $"{Il2CppOutput}/cpp/Symbols/MethodMap.tsv";
            yield return FilesHelper.SetupCopyFile("Temp/EditorBuildOutput/" + symbolMapFile.FileName, symbolMapFile);
        }
    }
}
