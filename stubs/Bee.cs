// Stand-in for Bee, Unity's build system: the backend only records the build graph for the host to print or run.
// Only the members that the WebGL player build program calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Bee.Core
{
    public enum DependencyKind
    {
        AlwaysOutOfDateWhenMissing
    }

    // An action of the graph: its name, output files, input files and command line.
    public class ShellCommandArgs
    {
        public string Name;
        public string DisplayName;
        public List<NPath> Outputs { get; } = new List<NPath>();
        public List<NPath> Inputs { get; } = new List<NPath>();
        public string Command;
        public List<string> Arguments { get; } = new List<string>();

        public string CommandLine => string.Join(" ", Arguments.Prepend(Command).Where(argument => !string.IsNullOrEmpty(argument)));
    }

    public class Backend
    {
        public static Backend Current { get; set; } = new Backend();

        public List<ShellCommandArgs> Actions { get; } = new List<ShellCommandArgs>();

        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executableStringForDisplay,
            string[] commandLineArguments, bool allowUnwrittenOutputFiles = false)
        {
            var action = new ShellCommandArgs { Name = actionName, Command = executableStringForDisplay };
            action.Outputs.AddRange(targetFiles);
            action.Inputs.AddRange(inputs);
            action.Arguments.AddRange(commandLineArguments);
            Actions.Add(action);
        }

        public void AddShellCommandAction(ShellCommandArgs args) => Actions.Add(args);

        // The files of the action that writes `file` wait for `dependencies`.
        public void AddDependency(NPath file, IEnumerable<NPath> dependencies, DependencyKind kind) =>
            Actions.Single(action => action.Outputs.Contains(file)).Inputs.AddRange(dependencies);
    }

    public class CopyTool
    {
        public static CopyTool Instance() => new CopyTool();

        public NPath Setup(NPath destination, NPath source)
        {
            Backend.Current.AddAction("CopyFiles", new[] { destination }, new[] { source },
                HostPlatform.Pick("cp", "cp", "copy"), new[] { source.InQuotes(SlashMode.Native), destination.InQuotes(SlashMode.Native) });
            return destination;
        }
    }

    public static class HostPlatform
    {
        public static T Pick<T>(T linux, T mac, T windows) =>
            OperatingSystem.IsWindows() ? windows : OperatingSystem.IsMacOS() ? mac : linux;

        public static string Exe => Pick("", "", ".exe");
    }
}

namespace Bee.Tools
{
    public static class EnumerableExtensions
    {
        public static int IndexOf<T>(this IEnumerable<T> items, T item) =>
            items.Select((candidate, index) => Equals(candidate, item) ? index : -1).FirstOrDefault(index => index >= 0, -1);
    }
}
