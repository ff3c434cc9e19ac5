/*
 * Main has two roles. When its first argument names a build step, it runs that step's Run with the
 * remaining arguments. Otherwise it builds the player's action graph and prints each action.
 * SetupStep registers an action whose command reruns this same assembly through dotnet with the
 * step name first, so each action comes back into Main's switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace WebGLPlayerBuildProgram
{
    public static class Program
    {
        // With the path of the editor's input data, prints the player build's graph; with a build step's
        // name and arguments, as the graph's actions give them, does that step.
        public static int Main(string[] args)
        {
            try
            {
                switch (args[0])
                {
                    case nameof(DataAssembler):
                        DataAssembler.Run(args[1], args[2]);
                        return 0;
                    case nameof(GzipMarker):
                        GzipMarker.Run(args[1], args[2]);
                        return 0;
                    case nameof(MinificationMapExtractor):
                        MinificationMapExtractor.Run(args[1], args[2]);
                        return 0;
                    case nameof(FrameworkAssembler):
                        // Setup writes the flag with $"{threadsSupport}", giving "True" or
                        // "False", which bool.Parse accepts; every argument from index 4 on is a
                        // plugin path.
                        FrameworkAssembler.Run(bool.Parse(args[1]), args[2], args[3], args.Skip(4).ToArray());
                        return 0;
                }

                // ToList enumerates the returned sequence, so steps it adds while enumerating are
                // registered before Actions is read.
                new WebGLPlayer(args).SetupPlayerBuild().ToList();
                foreach (var action in Backend.Current.Actions)
                {
                    Console.WriteLine(action.Name);
                    Console.WriteLine($"  outputs: {string.Join(" ", action.Outputs)}");
                    Console.WriteLine($"  inputs: {string.Join(" ", action.Inputs)}");
                    Console.WriteLine($"  command: {action.CommandLine}");
                }
                return 0;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        // Adds the action that runs the build step `step` of this program, and returns its output.
        internal static NPath SetupStep(string step, NPath output, IEnumerable<NPath> inputs, params string[] arguments)
        {
            // The command line puts the step name straight after the assembly path, matching the
            // args[0] that Main switches on.
            Backend.Current.AddAction(step, new[] { output }, inputs.ToArray(), "dotnet",
                new[] { typeof(Program).Assembly.Location.InQuotes(), step }.Concat(arguments).ToArray());
            return output;
        }

        public static string Output(string path)
        {
            // Creates the parent folder, resolved against the current directory, so the caller's
            // File.Create or WriteAllText has somewhere to write; the path is returned unchanged.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return path;
        }
    }
}
