/*
 * Tests start the built PICFlash.dll through dotnet in a new temporary folder, as a user would,
 * and check its console output and exit code. The argument-error cases run with no device. The
 * read and write cases first start the Python stub with a port name and an image file. They then
 * wait for a file with the port's name to appear, run the program, and kill the stub afterwards.
 * Expected read output is built from the same image bytes the stub is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PICFlash.Tests
{
   // Runs the built program as a user does, in a temporary folder, against stubs/device.py
   public class ProgramTests
   {
      private readonly string _dir = Directory.CreateTempSubdirectory("picflash").FullName;
      /// <summary>
      /// 0x400 bytes; the i &gt;&gt; 8 term makes each 256-byte page differ, e.g. index 0 gives 00
      /// but index 0x100 gives (byte)0x701 = 01.
      /// </summary>
      private readonly byte[] _image = Enumerable.Range(0, 0x400).Select(i => (byte)(i * 7 + (i >> 8))).ToArray();

      /// <summary>
      /// Lowercase two-digit hex joined by spaces, the format of the program's "&lt; " reply lines.
      /// </summary>
      private string Hex(int from, int count) => string.Join(" ", _image.Skip(from).Take(count).Select(b => $"{b:x2}"));

      private string Run(params string[] args)
      {
         var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardOutput = true };
         start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PICFlash.dll"));
         foreach (var arg in args) start.ArgumentList.Add(arg);
         using var program = Process.Start(start);
         // Output is read asynchronously before waiting, so a full pipe cannot stall the child
         // while the test waits.
         var output = program.StandardOutput.ReadToEndAsync();
         if (!program.WaitForExit(30000))
         {
            program.Kill();
            Assert.Fail("PICFlash did not end");
         }
         // Every run, including the argument-error cases, must exit with code 0.
         Assert.Equal(0, program.ExitCode);
         return output.Result;
      }

      private string RunWithDevice(params string[] args)
      {
         File.WriteAllBytes(Path.Combine(_dir, "image.bin"), _image);
         var stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/device.py"));
         using var device = Process.Start(new ProcessStartInfo("python3") { WorkingDirectory = _dir, ArgumentList = { stub, "COM7", "image.bin" } });
         try
         {
            // Polls up to 100 times at 50 ms, about 5 seconds, for the stub to create the COM7
            // file; if it never appears, the program runs anyway.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(_dir, "COM7")); i++) Thread.Sleep(50);
            return Run(args);
         }
         finally
         {
            device.Kill();
         }
      }

      [Theory]
      [InlineData("ERR: Incorrect number of command line arguments", "COM7", "r", "0", "100")]
      [InlineData("ERR: Invalid COM port in argument 1.", "LPT1", "r", "0", "100", "con")]
      [InlineData("ERR: Invalid command in argument 2.", "COM7", "x", "0", "100", "con")]
      [InlineData("ERR: Address out of range in argument 3.", "COM7", "r", "200000", "100", "con")]
      [InlineData("ERR: Length out of range in argument 4.", "COM7", "r", "0", "200000", "con")]
      [InlineData("ERR: Invalid filename in argument 5.", "COM7", "w", "0", "100", "missing.bin")]
      [InlineData("ERR: Invalid filename in argument 5.", "COM7", "r", "0", "100", "ab")]
      public void BadArgumentsPrintTheirErrorAndOpenNoPort(string error, params string[] args)
      {
         var output = Run(args);
         Assert.Contains(error, output);
         // The usage line is expected only when the argument count is wrong, which is the case for
         // the four-argument row alone.
         Assert.Equal(args.Length != 5, output.Contains("PICFlash.exe [COMx] [r/w] [addr] [length] [con/filename]"));
         Assert.DoesNotContain("COM port:", output);
      }

      [Fact]
      public void ReadToConsoleRequestsEachBlockAndPrintsTheReplies()
      {
         var output = RunWithDevice("COM7", "r", "100", "180", "con");
         // Keeps lines from the first "> " request onwards, trimmed and with blanks dropped.
         var trace = output.Split('\n').Select(line => line.TrimEnd('\r', ' ')).SkipWhile(line => !line.StartsWith("> ")).Where(line => line != "");
         // Address and length are hex: 0x180 bytes from 0x100 are split into a 0x100 block and a
         // 0x80 block at 0x200.
         Assert.Equal(new[] { "> 05 80 00 01 00 00", "< " + Hex(0x100, 0x100), "> 05 80 00 02 00 80", "< " + Hex(0x200, 0x80) }, trace);
      }

      [Fact]
      public void ReadToFileWritesTheReplies()
      {
         var output = RunWithDevice("COM7", "r", "200", "180", "out.bin");
         Assert.Contains("Output:   out.bin", output);
         // The range 0x200..0x380 covers 0x180 bytes, so the file holds exactly the requested
         // length.
         Assert.Equal(_image[0x200..0x380], File.ReadAllBytes(Path.Combine(_dir, "out.bin")));
      }

      [Fact]
      public void WriteNamesTheInputPrintsTheAtrAndSendsNoRequest()
      {
         File.WriteAllBytes(Path.Combine(_dir, "in.bin"), new byte[] { 1, 2, 3 });
         var output = RunWithDevice("COM7", "w", "0", "100", "in.bin");
         Assert.Contains("Input:    in.bin", output);
         // Expects one reply line of exactly twelve bytes and no "> " request line.
         Assert.Matches("\n< ([0-9a-f]{2} ){12}\r?\n", output);
         Assert.DoesNotContain("\n> ", output);
      }
   }
}
