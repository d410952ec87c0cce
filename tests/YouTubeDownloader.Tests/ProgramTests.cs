/*
 * Runs the built program as a separate Mono process and checks its exit code, printed output,
 * saved files and saved entries. Start owns each process: it reads output line by line, tracks
 * every printed Id with the fixture for cleanup, and sends one piece of input once a progress or
 * quality line appears. RunProgram quotes the arguments for mono. The pause test wraps the command
 * in script so the program gets a terminal that can deliver Ctrl+C.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace YouTubeDownloader.Tests
{
    /// <summary>
    /// Runs the program's commands as a user does, with http_proxy pointing at the stand-in.
    /// </summary>
    [Collection("VideoSites")]
    public class ProgramTests
    {
        readonly VideoSitesFixture oSites;

        public ProgramTests(VideoSitesFixture oFixture)
        {
            oSites = oFixture;
        }

        /// <summary>
        /// Starts the program, or the given command that wraps it, feeds it sInput, and returns
        /// its exit code and output. Each Id it prints is noted for cleanup.
        /// </summary>
        Tuple<int, string> Start(string sInput, string sFileName, string sArguments)
        {
            // UseShellExecute must be false for the stream redirection and the
            // EnvironmentVariables settings below to take effect.
            ProcessStartInfo oInfo = new ProcessStartInfo(sFileName, sArguments);
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardInput = true;
            oInfo.RedirectStandardOutput = true;
            oInfo.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + oSites.Port;
            // Mono sets up Ctrl+C for a terminal only when TERM names one, as it does for a user;
            // CI may have TERM=dumb.
            oInfo.EnvironmentVariables["TERM"] = "xterm";
            // The C locale, where Mono's Encoding.Default is ASCII.
            oInfo.EnvironmentVariables["LC_ALL"] = "C";
            using (Process oProcess = Process.Start(oInfo))
            {
                StringBuilder sOutput = new StringBuilder();
                string sLine;
                // Reading stops only when the child closes its output, which in a normal run
                // happens when it exits.
                while ((sLine = oProcess.StandardOutput.ReadLine()) != null)
                {
                    sOutput.AppendLine(sLine);
                    // Matches a 32-character lowercase hex Id after "Id: "; tracking it lets the
                    // fixture delete the entry the child saved.
                    Match oId = Regex.Match(sLine, "Id: ([0-9a-f]{32})");
                    if (oId.Success)
                    {
                        oSites.Track(oId.Groups[1].Value);
                    }
                    // Input is written at most once, on the first line containing "%" (progress)
                    // or "Available" (the quality prompt), and sInput is then nulled. For the
                    // pause test this means Ctrl+C arrives only after the download has started
                    // writing, so a partial file exists.
                    if (sInput != null && (sLine.Contains("%") || sLine.Contains("Available")))
                    {
                        oProcess.StandardInput.Write(sInput);
                        oProcess.StandardInput.Flush();
                        sInput = null;
                    }
                }
                // Output has ended by this point; WaitForExit is still needed before ExitCode can
                // be read.
                oProcess.WaitForExit();
                return Tuple.Create(oProcess.ExitCode, sOutput.ToString());
            }
        }

        /// <summary>
        /// The program is expected in the test assembly's own output folder.
        /// </summary>
        static readonly string sProgram = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YouTubeDownloader.exe");

        Tuple<int, string> RunProgram(string sInput, params string[] args)
        {
            // Each argument is wrapped in double quotes and joined with "\" \"", so args
            // {"resume", "abc"} give "path" "resume" "abc". An argument must not itself contain a
            // double quote.
            return Start(sInput, "mono", "\"" + sProgram + "\" \"" + string.Join("\" \"", args) + "\"");
        }

        [Fact]
        public void DownloadByUrl_SavesTheFile()
        {
            // Uses the default size of 20000 bytes; the id in the /watch/video/ URL is also the
            // media name, which gives the file name cliurl_medium.mp4 below.
            string sMedia = oSites.Media("cliurl", "medium");
            string sFolder = Directory.CreateDirectory(Path.Combine(oSites.MediaFolder, "cliurl")).FullName;

            Tuple<int, string> oRun = RunProgram(null, "http://www.bing.com/videos/watch/video/cliurl", "medium", sFolder);

            Assert.Equal(0, oRun.Item1);
            string sSaved = Path.Combine(sFolder, "cliurl_medium.mp4");
            Assert.Contains("Title: cliurl", oRun.Item2);
            Assert.Contains("100%", oRun.Item2);
            Assert.Contains("Saved: " + sSaved, oRun.Item2);
            // Comparing bytes with the random source file shows the whole body was written, not
            // just a file of the right name.
            Assert.Equal(File.ReadAllBytes(sMedia), File.ReadAllBytes(sSaved));
        }

        [Fact]
        public void MissingQuality_TakesTheAnswerTyped()
        {
            oSites.Media("cliask", "hd720");
            string sMedia = oSites.Media("cliask", "medium");
            string sFolder = Directory.CreateDirectory(Path.Combine(oSites.MediaFolder, "cliask")).FullName;

            // Only hd720 and medium exist, so asking for hd1080 makes the program list them and
            // wait; "medium\n" is sent when the "Available" line appears.
            Tuple<int, string> oRun = RunProgram("medium\n", "http://www.youtube.com/watch?v=cliask", "hd1080", sFolder);

            Assert.Equal(0, oRun.Item1);
            Assert.Contains("Quality hd1080 is not available. Available: hd720 medium", oRun.Item2);
            Assert.Equal(File.ReadAllBytes(sMedia), File.ReadAllBytes(Path.Combine(sFolder, "cliask_medium.mp4")));
        }

        [Fact]
        public void CtrlC_Pauses_ThenResumeCompletesTheFile()
        {
            string sMedia = oSites.Media("clipause", "hd720", 30000000);
            string sFolder = Directory.CreateDirectory(Path.Combine(oSites.MediaFolder, "clipause")).FullName;
            // Single quotes keep each path one shell word inside the double-quoted command that
            // script runs.
            string sCommand = string.Format("exec mono '{0}' 'http://www.youtube.com/watch?v=clipause' hd720 '{1}'", sProgram, sFolder);

            // Ctrl+C reaches the program through a terminal, which script gives it; exec leaves no
            // shell between them, as sh (dash) would end on the Ctrl+C itself.
            Tuple<int, string> oRun = Start("\x03", "script", "-qfec \"" + sCommand + "\" /dev/null");

            Assert.Equal(0, oRun.Item1);
            string sId = Regex.Match(oRun.Item2, "resume ([0-9a-f]{32})").Groups[1].Value;
            string sSaved = Path.Combine(sFolder, "clipause_hd720.mp4");
            // A length from 1 to 29999999 means some, but not all, of the 30000000 bytes were
            // written before the pause.
            Assert.InRange(new FileInfo(sSaved).Length, 1, 29999999);

            // Resuming must finish the same file; byte equality with the source shows the later
            // part was appended at the right offset.
            Tuple<int, string> oResumed = RunProgram(null, "resume", sId);

            Assert.Equal(0, oResumed.Item1);
            Assert.Contains("Saved: " + sSaved, oResumed.Item2);
            Assert.Equal(File.ReadAllBytes(sMedia), File.ReadAllBytes(sSaved));
        }

        [Fact]
        public void Remove_PutsThePausedEntryInTheHistory()
        {
            oSites.Media("cliremove", "hd720", 300000);
            // A folder name with an accented letter and CJK characters checks that the path
            // survives the child process running under the C locale.
            string sFolder = Directory.CreateDirectory(Path.Combine(oSites.MediaFolder, "Café 中")).FullName;
            VideoDownloader oDownloader = oSites.Downloader("http://www.youtube.com/watch?v=cliremove", "hd720", sFolder);
            // Setting Pause on the first progress event ends the run with Cancelled and leaves an
            // unfinished entry for remove to act on.
            oDownloader.ProgressChanged += (s, e) => oDownloader.Pause = true;
            Assert.Equal("Cancelled", oSites.Run(oDownloader));

            // remove runs in a separate process, so the entry is loaded back here from what that
            // process saved.
            Tuple<int, string> oRun = RunProgram(null, "remove", oDownloader.Id);

            Assert.Equal(0, oRun.Item1);
            VideoDownloader oRemoved = Program.LoadEntry(oDownloader.Id);
            Assert.True(oRemoved.History);
            Assert.Equal(VideoDownloader.enumDownloadState.Paused, oRemoved.DownloadState);
            Assert.Equal(Path.Combine(sFolder, "cliremove_hd720.mp4"), oRemoved.FileName);
        }

        [Fact]
        public void UnknownId_SaysSoAndFails()
        {
            Tuple<int, string> oRun = RunProgram(null, "resume", "nosuchentry");

            Assert.Equal(1, oRun.Item1);
            // An Id that was never saved must give exit code 1 and exactly this one line of
            // output.
            Assert.Equal("No saved entry has the Id nosuchentry." + Environment.NewLine, oRun.Item2);
        }
    }
}
