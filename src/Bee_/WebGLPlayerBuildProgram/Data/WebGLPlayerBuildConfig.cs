/*
 * Plain data types for a WebGL player build's settings: enums for exception support, memory
 * growth, debug symbols, compression and GPU power preference, a key and value pair for template
 * variables, and a class of public fields for one build. Nothing here reads or checks the fields;
 * they only carry values.
 */
using System;

namespace WebGLPlayerBuildProgram.Data
{
    /// <summary>
    /// Members take the implicit values 0, 1, 2 and so on, so None is what an unset exceptionMode
    /// field holds; reordering members changes the number each stands for.
    /// </summary>
    public enum WebGLExceptionSupport
    {
        None,
        ExplicitlyThrownExceptionsOnly,
        FullWithoutStacktrace,
        FullWithStacktrace
    }

    public enum WebGLMemoryGrowthMode
    {
        No,
        Linear,
        Geometric
    }

    public enum WebGLDebugSymbolMode
    {
        Off,
        External,
        Embedded
    }

    /// <summary>
    /// Brotli is 0, so a config whose compressionFormat is never set asks for Brotli, not Disabled.
    /// </summary>
    public enum WebGLCompressionFormat
    {
        Brotli,
        Gzip,
        Disabled
    }

    public enum WebGLPowerPreference
    {
        Default,
        LowPower,
        HighPerformance
    }

    public class WebGLTemplateCustomKey
    {
        public string key;
        public string value;
    }

    // The WebGL settings that the editor hands to the player build program.
    public class WebGLPlayerBuildConfig
    {
        public bool useWasm;
        public bool useEmbeddedResources;
        public bool threadsSupport;
        public bool optimizeForSize;
        public bool optimizeForSpeed;
        public string modulesDirectory;
        public WebGLExceptionSupport exceptionMode;
        public WebGLDebugSymbolMode debugSymbolMode;
        public int initialMemorySize;
        public int totalMemory;
        public int maximumMemorySize;
        public WebGLMemoryGrowthMode memoryGrowthMode;
        public int linearMemoryGrowthStep;
        public float geometricMemoryGrowthStep;
        public int memoryGeometricGrowthCap;
        public string emscriptenLinkerArgs;
        public WebGLCompressionFormat compressionFormat;
        public bool decompressionFallback;
        public bool nameFilesAsHashes;
        public string templatePath;
        public string backgroundImage;
        public string bundleVersion;
        public int defaultWebScreenWidth;
        public int defaultWebScreenHeight;
        public string splashScreenStyle;
        public string backgroundColor;
        public bool useWebGL10;
        public bool useWebGL20;
        public WebGLPowerPreference powerPreference;
        public bool dataCaching;
        public bool showDiagnostics;
        public bool isTestRun;
        /// <summary>
        /// Starts as an empty array rather than null, so code that loops over it works when no
        /// custom keys are given.
        /// </summary>
        public WebGLTemplateCustomKey[] templateCustomKeys = Array.Empty<WebGLTemplateCustomKey>();
    }
}
