using System.IO;
using Ixvera.Ctlrsvc.ErrorMon;
using Ixvera.IFace.Logmonitor;
using Xunit;

namespace Ixvera.Ctlrsvc.Log.Tests
{
    public class DusReadErrorTests : InTempFolder
    {
        [Fact]
        public void ReadErrorFileFillsTheMessageAndNeedsTheEndTag()
        {
            File.WriteAllText("error.err", ErrorFile("2", "E1234"));
            var error = new LogMessage();

            // Text fields in the file carry their length before a colon, so "0:" yields the empty
            // Punch checked below.
            Assert.True(DusReadError.ReadErrorFile("error.err", ref error));
            Assert.Equal("2026-12-11 10:30:15", error.Timestamp.ToString());
            Assert.Equal(LogType.MSG, error.Type);
            Assert.Equal(new[] { "E1234", "MRI1", "Paper jam" }, new[] { error.ErrorCode, error.ErrorMri, error.ErrorMessage });
            var job = error.JobAttributes;
            Assert.Equal(new[] { 210, 297, 80, 0, 1 }, new[] { job.MediaWidth, job.MediaHeight, job.MediaWeight, job.MediaPunchCount, job.MediaCyclicity });
            Assert.Equal(new[] { "A4", "Tray1", "None", "Fold", "", "Plain", "White", "LEF" },
                new[] { job.MediaName, job.OutputMri, job.Staple, job.Fold, job.Punch, job.MediaType, job.MediaColor, job.MediaFeedDirection });
            Assert.Equal(new[] { true, false, true }, new[] { job.IsDuplex, job.IsTabInclusiveMedia, job.IsInsertMedia });

            // The same file without its end tag is refused, though every field before it is
            // complete.
            File.WriteAllText("error.err", ErrorFile("2", "E1234", endTag: false));
            Assert.False(DusReadError.ReadErrorFile("error.err", ref error));
        }
    }
}
