/*
 * Checks that DiagnosticLog writes a COMMAND-FATAL entry to its file as "[AREA] message" and
 * leaves a READ entry out. Random GUIDs keep earlier file contents from matching.
 */
using System;
using System.IO;
using GALTEREL.Programmer.Protocol;
using Xunit;

namespace GALTEREL.Programmer.Tests;

public sealed class DiagnosticLogTests
{
    [Fact]
    public void OnlyCriticalAreasReachTheFile()
    {
        var critical = Guid.NewGuid().ToString();
        var ordinary = Guid.NewGuid().ToString();
        DiagnosticLog.Write("COMMAND-FATAL", critical);
        DiagnosticLog.Write("READ", ordinary);

        var log = File.ReadAllText(DiagnosticLog.FilePath);
        Assert.Contains($"[COMMAND-FATAL] {critical}", log);
        Assert.DoesNotContain(ordinary, log);
    }
}
