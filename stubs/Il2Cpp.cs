// Stand-in for IL2CPP's build API: conversion settings and a setup's generated C++ code as a native program.
// Only the members that the WebGL player build program and its host call, written from those callers.
using Bee.NativeProgramSupport;
using Bee.Toolchain.Emscripten;

namespace Unity.IL2CPP.Api
{
    public class ConversionSettings
    {
        public bool EmitMethodMap;
        public bool EnableStacktrace;
        public bool EmitNullChecks;
        public bool EnableArrayBoundsCheck;
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class EnvironmentData
    {
    }

    public class PlatformBuildLogic(EnvironmentData data);

    public class ConversionResult
    {
        public NativeProgram GeneratedCode;
    }

    public class Il2CppSetup
    {
        public ConversionResult ConversionResult;
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.WebGL
{
    public class WebGLBuildLogic(EnvironmentData data, EmscriptenSdk sdk) : PlatformBuildLogic(data);
}
