/*
 * Tests for the player build. Each test calls Build.Run, which copies the example project into a
 * fresh temporary folder and makes it the current folder, patches settings into input.json, runs
 * the program and returns the recorded action graph. Most tests look up actions with Action, by
 * name and output suffix, and check their command lines, inputs and outputs. Some then write the
 * files a step reads and run that step through RunStep, checking its exit code and the file it
 * writes. Run changes the process-wide current folder and Backend.Current, and the assembly turns
 * off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using static WebGLPlayerBuildProgram.Tests.Build;

namespace WebGLPlayerBuildProgram.Tests
{
    // One test for each part of the player build.
    public class PlayerBuildTests
    {
        [Fact]
        public void Start_PrintsTheWholeGraph_WithThisHostsEmscripten()
        {
            // The program prints the graph to standard output. Console output is captured in a
            // StringWriter while Run executes, and the original writer is put back before the
            // asserts.
            var console = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            // Creating emcc under the Emscripten-linux-x64 folder makes the link use that
            // compiler. Without it, the link uses Emscripten/emscripten/emcc instead.
            var graph = Run(new[] { $"{BuildTools}/Emscripten-linux-x64/emscripten/emcc" });
            Console.SetOut(console);

            // Each action is printed as a block: its name, then space-separated outputs, inputs
            // and the command.
            foreach (var action in graph)
                Assert.Contains($"{action.Name}\n  outputs: {string.Join(" ", action.Outputs)}\n  inputs: {string.Join(" ", action.Inputs)}\n  command: {action.CommandLine}\n", printed.ToString());
            Assert.StartsWith($"\"{Tools}/Emscripten-linux-x64/emscripten/emcc\"", graph.Action("Link_Emscripten").CommandLine);
        }

        [Fact]
        public void LinkThePlayer_WithEveryLibraryAndSetting()
        {
            // Every file named here is created. The plugin list supplies one JavaScript library
            // and two native inputs.
            var link = Run(new[] { $"{BuildTools}/lib/library.js", $"{BuildTools}/prejs/pre.js", $"{BuildTools}/lib/modules/engine.a", $"{BuildTools}/lib/modules/engine.bc" },
                ("exceptionMode", "None"), ("emscriptenLinkerArgs", "-s EXTRA=1"),
                ("PluginsData.Plugins", JsonNode.Parse("""[{"AssetPath":"Assets/P.jslib"},{"AssetPath":"Assets/P.a"},{"AssetPath":"Assets/P.bc"}]"""))).Action("Link_Emscripten");

            Assert.StartsWith($"\"{Tools}/Emscripten/emscripten/emcc\"", link.CommandLine);
            // Fragments such as "GameAssembly.a\"" match only the quoted end of a path.
            // INITIAL_MEMORY is not set here, so it comes from the example's input.json.
            foreach (var argument in new[]
                     {
                         $"--js-library \"{Tools}/lib/library.js\"", $"--pre-js \"{Tools}/UserJsprePlaceholder.js\"", $"--pre-js \"{Tools}/prejs/pre.js\"",
                         $"--pre-js \"{Tools}/ExceptionLogger.js\"", "GameAssembly.a\"", "/lib/modules/engine.a\"", "/lib/modules/engine.bc\"",
                         "--js-library \"Assets/P.jslib\"", "\"Assets/P.a\"", "\"Assets/P.bc\"", "-flto --memory-init-file 0 -O3 -g0", "-s INITIAL_MEMORY=32", "-s EXTRA=1"
                     })
                Assert.Contains(argument, link.CommandLine);
            // Assert.Equal on sequences also checks the order of the three outputs.
            Assert.Equal(new[] { "build.js", "build.wasm", "build.js.symbols" }, link.Outputs.Select(path => path.FileName));
        }

        [Fact]
        public void Il2Cpp_BuildsTheGameAssemblyForWebGL()
        {
            const string mono = "Unity/Data/MonoBleedingEdge/etc/mono";
            // Only the 4.0 machine.config is expected to reach the data file list.
            var graph = Run(new[] { $"{mono}/4.0/machine.config", $"{mono}/2.0/machine.config" }, ("useEmbeddedResources", true));

            Assert.Contains("/WebGLSupport/Variations/nondevelopment\" --emit-method-map", graph.Action("Il2Cpp").CommandLine);
            Assert.EndsWith("-DUNITY_WEBGL=1 \"Library/PackageCache/com.example.native@1.0.0/Runtime/Native.cpp\"", graph.Action("C_Emscripten", "Native.o").CommandLine);
            // Arguments is a sequence of strings. This checks that no single argument of the lump
            // compile equals the define, while the Native.cpp compile ends with it.
            Assert.DoesNotContain("-DUNITY_WEBGL=1", graph.Action("C_Emscripten", "GameAssembly_lump.o").Arguments);
            Assert.Equal("Library/Bee/artifacts/WebGL/il2cppOutput/build/GameAssembly.a", graph.Action("Archive_Emscripten").Outputs.Single().ToString());
            var dataFiles = File.ReadAllText("Library/Bee/artifacts/WebGL/webgl.data.files.json");
            // The data file list maps each source path to its name inside the data file.
            Assert.Contains($"\"{mono}/4.0/machine.config\":\"Il2CppData/etc/mono/4.0/machine.config\"", dataFiles);
            Assert.DoesNotContain("2.0", dataFiles);
        }

        [Fact]
        public void PlayerData_GoesIntoTheDataFile_StreamingAssetsBesideThePage()
        {
            // Each created file holds its own path, so the expected contents in the dictionary
            // below are those paths.
            var graph = Run(new[] { $"{BuildTools}/data/unity_default_resources", "Temp/StagingArea/Data/Resources/unity_builtin_extra" });
            Assert.Equal("Builds/Example/StreamingAssets/movie.txt", graph.Action("CopyFiles", "movie.txt").Outputs.Single().ToString());

            var assembler = graph.Action("DataAssembler");
            Assert.Equal(0, RunStep(assembler));
            // The data file starts with a 16-byte magic string. A uint32 at byte 16 gives the end
            // of the header.
            var data = File.ReadAllBytes(assembler.Outputs.Single().ToString());
            Assert.Equal("UnityWebData1.0\0", Encoding.ASCII.GetString(data, 0, 16));
            var files = new Dictionary<string, string>();
            // Entries start at byte 20. Each has three 32-bit fields (offset, size, name length)
            // followed by the name. For example, an entry at 20 with a 13-byte name moves the next
            // entry to 45. Parsing stops once it reaches the header end.
            for (var entry = 20; entry < BitConverter.ToUInt32(data, 16); entry += 12 + BitConverter.ToInt32(data, entry + 8))
                files[Encoding.UTF8.GetString(data, entry + 12, BitConverter.ToInt32(data, entry + 8))] =
                    Encoding.UTF8.GetString(data, BitConverter.ToInt32(data, entry), BitConverter.ToInt32(data, entry + 4));
            // Source paths become names inside the data file: the BuildTools data/ prefix becomes
            // Resources/, and Temp/StagingArea/ is dropped.
            Assert.Equal(new Dictionary<string, string>
            {
                ["/vfs_streamingassets/preloaded.txt"] = "preloaded streaming asset\n",
                ["data.unity3d"] = "serialized scene data\n",
                ["Resources/unity_default_resources"] = $"{BuildTools}/data/unity_default_resources",
                ["Data/Resources/unity_builtin_extra"] = "Temp/StagingArea/Data/Resources/unity_builtin_extra"
            }, files);
        }

        [Fact]
        public void OutputNamesAndCompression_MarkTheGzipOfEachOutput()
        {
            var graph = Run();
            var marker = graph.Action("GzipMarker", "Builds/Example/Build/Example.data.gz");
            // The marker reads exactly what the SevenZip step writes.
            Assert.Equal(graph.Action("SevenZip", "webgl.data.unmarked").Outputs, marker.Inputs);

            var content = Encoding.UTF8.GetBytes("player data");
            // A real gzip stream is written so the marker has a valid header to rewrite.
            using (var gzip = new GZipStream(File.Create(marker.Inputs.Single().ToString()), CompressionLevel.Optimal))
                gzip.Write(content);
            Assert.Equal(0, RunStep(marker));
            var marked = File.ReadAllBytes(marker.Outputs.Single().ToString());
            // Byte 3 is the gzip FLG field; 0x10 is FCOMMENT (RFC 1952).
            Assert.Equal(0x10, marked[3] & 0x10);
            // The comment follows the 10-byte fixed header: 34 characters plus a null terminator,
            // 35 bytes in all.
            Assert.Equal("UnityWeb Compressed Content (gzip)\0", Encoding.ASCII.GetString(marked, 10, 35));
            var decompressed = new MemoryStream();
            // Decompressing proves the marker changed only the header and left the payload intact.
            new GZipStream(new MemoryStream(marked), CompressionMode.Decompress).CopyTo(decompressed);
            Assert.Equal(content, decompressed.ToArray());
        }

        [Fact]
        public void Framework_PutsTheJspreCodeInThePlaceholder()
        {
            var assembler = Run().Action("FrameworkAssembler");
            // build.js wraps the placeholder file's text between two lines. After the step, only
            // the placeholder text should have been replaced by the plugin code.
            Write($"{Artifacts}/build.js", $"var Module;\n{File.ReadAllText($"{BuildTools}/UserJsprePlaceholder.js")}run();\n");
            Write("Assets/Plugins/Example.jspre", "Module.plugin = 1;");

            Assert.Equal(0, RunStep(assembler));
            Assert.Equal("var Module;\nModule.plugin = 1;\nrun();\n", File.ReadAllText($"{Artifacts}/build.framework.js"));
        }

        [Fact]
        public void DebugSymbols_AreExtractedAndDemangledIntoSymbolsJson()
        {
            var graph = Run();
            var extractor = graph.Action("MinificationMapExtractor");
            // Each symbol map line is index:name. The extractor turns the lines into a JSON object
            // keyed by index.
            Write($"{Artifacts}/build.js.symbols", "0:_main\n1:__ZN4Game6UpdateEv\n");

            Assert.Equal(0, RunStep(extractor));
            Assert.Equal("""{"0":"_main","1":"__ZN4Game6UpdateEv"}""", File.ReadAllText(extractor.Outputs.Single().ToString()));
            var demangle = graph.Action("Demangle");
            // Demangle first copies the extractor's JSON to build.js.symbols.json, then runs
            // Demangle.js on that file's absolute path.
            Assert.StartsWith($"cp \"{extractor.Outputs.Single()}\" \"{Artifacts}/build.js.symbols.json\" && cd", demangle.CommandLine);
            Assert.EndsWith($"Demangle.js\" \"{Path.GetFullPath($"{Artifacts}/build.js.symbols.json")}\"", demangle.CommandLine);
            // Action throws unless exactly one action matches, so this line asserts that the
            // symbols JSON gets a gzip marker.
            graph.Action("GzipMarker", "Builds/Example/Build/Example.symbols.json.gz");
        }

        [Fact]
        public void LoaderAndTemplate_ArePreprocessedOrCopied_AfterTheLink()
        {
            var graph = Run(new[] { "Template/TemplateData/logo.png", "Template/thumbnail.png", "Template/index.html.meta", "Assets/bg.jpg" },
                ("backgroundImage", "Assets/bg.jpg"));
            var loader = graph.Action("PreprocessJS", "Builds/Example/Build/Example.loader.js");
            // The loader is preprocessed from UnityLoader.js, which must be its first input.
            Assert.Equal("UnityLoader/UnityLoader.js", loader.Inputs.First().ToString());

            var written = new[]
            {
                loader, graph.Action("PreprocessJS", "Builds/Example/index.html"),
                graph.Action("CopyFiles", "Builds/Example/TemplateData/logo.png"), graph.Action("CopyFiles", "Builds/Example/Build/bg.jpg")
            };
            // Each of these outputs depends on the compressed wasm, which forces it to run after
            // the link.
            Assert.All(written, action => Assert.Contains("Builds/Example/Build/Example.wasm.gz", action.Inputs.Select(path => path.ToString())));
            // The thumbnail and .meta files of the template are never copied.
            Assert.DoesNotContain(graph, action => action.Outputs.Any(path => path.FileName is "thumbnail.png" or "index.html.meta"));
            // Each preprocessor define is passed as its own quoted argument, preceded by a space.
            foreach (var argument in new[] { "DATA_FILENAME='Example.data.gz'", "CODE_FILENAME='Example.wasm.gz'", "BACKGROUND_FILENAME='bg.jpg'", "WIDTH=960", "USE_WASM=true" })
                Assert.Contains($" \"{argument}\"", loader.CommandLine);
        }

        [Fact]
        public void EditorBuildOutput_GetsTheLinkerDataAndMethodMap()
        {
            var graph = Run();
            // The editor copies must read the exact files that UnityLinker and Il2Cpp produce, not
            // copies of their own.
            Assert.Contains(graph.Action("CopyFiles", "Temp/EditorBuildOutput/UnityLinkerToEditorData.json").Inputs.Single(), graph.Action("UnityLinker").Outputs);
            Assert.Contains(graph.Action("CopyFiles", "Temp/EditorBuildOutput/MethodMap.tsv").Inputs.Single(), graph.Action("Il2Cpp").Outputs);
        }
    }

    // The rules and branches that the player build rests on.
    public class RuleTests
    {
        [Theory]
        [InlineData("None", "--emit-method-map", "1")]
        [InlineData("ExplicitlyThrownExceptionsOnly", "--emit-method-map", "0")]
        [InlineData("FullWithoutStacktrace", "--emit-method-map --emit-null-checks --enable-array-bounds-check", "0")]
        [InlineData("FullWithStacktrace", "--emit-method-map --enable-stacktrace --emit-null-checks --enable-array-bounds-check", "0")]
        public void ExceptionModes_SetConversionAndLink(string mode, string il2cppFlags, string disableCatching)
        {
            var graph = Run(("exceptionMode", mode));
            Assert.EndsWith(il2cppFlags, graph.Action("Il2Cpp").CommandLine);
            var link = graph.Action("Link_Emscripten").CommandLine;
            Assert.Contains($"-s DISABLE_EXCEPTION_CATCHING={disableCatching}", link);
            // ExceptionLogger.js is pre-loaded only when the mode is None.
            Assert.Equal(mode == "None", link.Contains("ExceptionLogger.js"));
        }

        [Fact]
        public void Threads_LinkTheWorker_AndKeepPluginsOnTheMainThread()
        {
            // With threads on, the link uses the modules_mt engine library instead of the default
            // one.
            var graph = Run(new[] { $"{BuildTools}/lib/modules_mt/engine.a" }, ("threadsSupport", true));
            var link = graph.Action("Link_Emscripten");
            foreach (var argument in new[] { "-pthread", "-s PTHREAD_POOL_SIZE=8", "-s PROXY_TO_PTHREAD=0", "-s ENVIRONMENT=web,worker", $"\"{Tools}/lib/modules_mt/engine.a\"" })
                Assert.Contains(argument, link.CommandLine);
            // Thread builds also emit a worker script next to build.js.
            Assert.Contains($"{Artifacts}/build.worker.js", link.Outputs.Select(path => path.ToString()));

            // Here build.js holds nothing but the placeholder, so the whole output is the wrapped
            // plugin code.
            Write($"{Artifacts}/build.js", FrameworkAssembler.Placeholder);
            Write("Assets/Plugins/Example.jspre", "plugin();");
            Assert.Equal(0, RunStep(graph.Action("FrameworkAssembler")));
            // In thread builds the jspre code is guarded so that it runs only outside pthread
            // workers.
            Assert.Equal("if (!ENVIRONMENT_IS_PTHREAD) {\nplugin();\n}", File.ReadAllText($"{Artifacts}/build.framework.js"));
        }

        /// <summary>
        /// The trailing space in the "No" row ensures ALLOW_MEMORY_GROWTH=0 is followed by another
        /// argument and is not the prefix of a longer value.
        /// </summary>
        [Theory]
        [InlineData("No", "-s MAXIMUM_MEMORY=32 -s ALLOW_MEMORY_GROWTH=0 ")]
        [InlineData("Linear", "-s MEMORY_GROWTH_LINEAR_STEP=16")]
        [InlineData("Geometric", "-s MEMORY_GROWTH_GEOMETRIC_STEP=0.2 -s MEMORY_GROWTH_GEOMETRIC_CAP=96")]
        public void MemoryGrowthModes_SetTheLink(string mode, string flags) =>
            Assert.Contains(flags, Run(("memoryGrowthMode", mode)).Action("Link_Emscripten").CommandLine);

        [Theory]
        [InlineData("Embedded", false, "--profiling-funcs")]
        [InlineData("External", true, "")]
        public void DebugSymbolModes_SetTheLink(string mode, bool development, string flag)
        {
            var link = Run(("debugSymbolMode", mode), ("PlayerBuildConfig.Development", development)).Action("Link_Emscripten");
            // With Embedded and a non-development build, only --profiling-funcs appears. With
            // External and a development build, neither flag appears.
            Assert.Equal(flag, string.Join(" ", link.Arguments.Where(argument => argument is "--emit-symbol-map" or "--profiling-funcs")));
            // build.js.symbols is an output only when the symbol map is emitted. Neither row here
            // emits it.
            Assert.Equal(flag == "--emit-symbol-map", link.Outputs.Any(path => path.FileName == "build.js.symbols"));
        }

        [Theory]
        [InlineData("Brotli", false, false, "Brotli", "Example.wasm.br")]
        [InlineData("Gzip", false, true, "GzipMarker", "Example.wasm.unityweb")]
        [InlineData("Disabled", false, false, "CopyFiles", "Example.wasm")]
        [InlineData("Brotli", true, false, "CopyFiles", "Example.wasm")]
        public void Compression_FollowsFormatDevelopmentAndFallback(string format, bool development, bool fallback, string action, string output)
        {
            // Brotli without development gives a Brotli step with a comment. Gzip with fallback
            // gives a .unityweb gzip marker. Disabled, or Brotli in a development build, gives a
            // plain copy.
            var graph = Run(("compressionFormat", format), ("PlayerBuildConfig.Development", development), ("decompressionFallback", fallback));
            var step = graph.Action(action, $"Builds/Example/Build/{output}");
            Assert.Equal(action == "Brotli", step.CommandLine.EndsWith("--comment \"UnityWeb Compressed Content (brotli)\""));
            // The loader's fallback define holds the format name only when fallback is on;
            // otherwise it is empty.
            Assert.Contains($" \"DECOMPRESSION_FALLBACK='{(fallback ? format : "")}'\"", graph.Action("PreprocessJS", "loader.js").CommandLine);
        }

        [Fact]
        public void HashedNames_AreTheMd5OfTheContent()
        {
            var graph = Run(new[] { $"{Artifacts}/build.wasm" }, ("nameFilesAsHashes", true));
            // The created build.wasm holds its own path, so the hashed name is the lowercase hex
            // MD5 of that path string.
            var md5 = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes($"{Artifacts}/build.wasm")));
            graph.Action("GzipMarker", $"Builds/Example/Build/{md5}.wasm.gz");
            // Threads add more outputs. Every gzip-marked name must still be distinct.
            var names = Run(("nameFilesAsHashes", true), ("threadsSupport", true)).Where(action => action.Name == "GzipMarker").Select(action => action.Outputs.Single());
            Assert.Equal(names.Count(), names.Distinct().Count());
        }

        [Fact]
        public void Steps_FailOnAMissingOrWrongInput()
        {
            // Right after Run, none of these steps' inputs have been produced, so each is expected
            // to return 1.
            var graph = Run();
            foreach (var step in new[] { "DataAssembler", "MinificationMapExtractor", "FrameworkAssembler" })
                Assert.Equal(1, RunStep(graph.Action(step)));
            var marker = graph.Action("GzipMarker", "Example.data.gz");
            // A marker input that is not gzip must also make the step return 1.
            Write(marker.Inputs.Single().ToString(), "not gzip");
            Assert.Equal(1, RunStep(marker));
        }

        [Fact]
        public void PreprocessorArguments_EscapeAllButPlainCharacters()
        {
            var loader = Run(("PlayerBuildConfig.ProductName", "A.b/9 \"x\"'\\é€")).Action("PreprocessJS", "loader.js");
            Assert.Contains(@" ""PRODUCT_NAME='A.b/9 \x22x\x22\x27\x5c\xe9\u20ac'""", loader.CommandLine);
        }
    }
}
