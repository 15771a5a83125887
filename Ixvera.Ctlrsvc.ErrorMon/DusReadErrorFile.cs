/*
 * Parses a line-based error record file into a LogMessage that the caller supplies. Each line is
 * first cut after its first colon and then compared with a set of tag strings. A tag that matches
 * decides how many of the following lines belong to it and how they are read: as raw integers, as
 * text cut at the colon, or as a type digit mapped to LogType. ReadErrorFile is the only entry
 * point and builds a throwaway instance for each call, and that instance holds no state. A read
 * succeeds only if no exception leaves the parse and the end tag appears somewhere in the file.
 */
using System;
using System.IO;
using System.Linq;
using Ixvera.IFace;
using Ixvera.IFace.Datetime;
using Ixvera.IFace.Logmonitor;
using Ixvera.Proglibs.Dus;
using DateTime = Ixvera.IFace.Datetime.DateTime;

namespace Ixvera.Ctlrsvc.ErrorMon
{
    public sealed class DusReadError
    {
        /// <summary>
        /// Tags are matched after SkipLength, so a line like "21:++END OF ERROR INFO++" matches
        /// too; none of the tags contain a colon themselves.
        /// </summary>
        private const string MEndTag = "++END OF ERROR INFO++";
        private const string MDateTimeTag = "++DATE TIME++";
        private const string MErrTypeTag = "++ERROR TYPE++";
        private const string MErrCodeTag = "++ERROR CODE++";
        private const string MErrMriTag = "++ERROR MRI++";
        private const string MErrMsgTag = "++ERROR MSG++";
        private const string MJobDataTag = "++JOB DATA++";

        /// <summary>
        /// Private, so instances come only from ReadErrorFile.
        /// </summary>
        private DusReadError()
        {
        }

        /// <summary>
        /// Returns true only when the file exists, parses without an exception and contains the end
        /// tag; error keeps whatever was filled in before a failure.
        /// </summary>
        public static bool ReadErrorFile(string fileNameErrorInfo, ref LogMessage error)
        {
            var reader = new DusReadError();
            return reader.ReadFile(fileNameErrorInfo, ref error);
        }

        private bool ReadFile(string fileNameErrorInfo, ref LogMessage error)
        {
            bool result = true;
            bool endSeenInFile = false;
            // Only these three text fields are reset. Timestamp, Type and JobAttributes keep what
            // the passed object already held unless the file has the matching tag, so a reused
            // LogMessage can carry values from an earlier file. A null error throws here, outside
            // the try block.
            error.ErrorCode = "";
            error.ErrorMessage = "";
            error.ErrorMri = "";
            try
            {
                // A missing file returns false at once, before the end-tag check below.
                if (!File.Exists(fileNameErrorInfo))
                    return false;
                var lines = File.ReadAllLines(fileNameErrorInfo);
                Dus.Trace2("Read: " + fileNameErrorInfo);
                // The tag branches advance i themselves to consume the lines each tag owns;
                // reading past the last line throws IndexOutOfRangeException, which the catch
                // turns into false.
                for (int i = 0; i < lines.Count(); i++)
                {
                    var line = lines[i];
                    line = SkipLength(line);
                    // The end tag only sets a flag; any lines after it are still parsed.
                    if (line == MEndTag)
                    {
                        endSeenInFile = true;
                        Dus.Trace2("mEndTag seen " + line);
                        continue;
                    }
                    // The date block takes eight lines after the tag: year, month, one skipped
                    // line, day, hour, minute, second and one final skipped line. These are parsed
                    // with int.Parse without SkipLength, so a prefixed value throws
                    // FormatException.
                    if (line == MDateTimeTag)
                    {
                        Dus.Trace2("mDateTimeTag seen " + line);
                        var logTimestamp = new DateTime();
                        line = lines[++i];
                        logTimestamp.Year = int.Parse(line);
                        line = lines[++i];
                        logTimestamp.Month = int.Parse(line);
                        i++;
                        line = lines[++i];
                        logTimestamp.Day = int.Parse(line);
                        line = lines[++i];
                        logTimestamp.Hour = int.Parse(line);
                        line = lines[++i];
                        logTimestamp.Minute = int.Parse(line);
                        line = lines[++i];
                        logTimestamp.Second = int.Parse(line);
                        // Consumes the block's trailing line so the next loop pass starts after
                        // it.
                        i++;
                        Dus.Trace2("mDateTimeTag " + logTimestamp);
                        error.Timestamp = logTimestamp;
                        continue;
                    }
                    if (line == MErrTypeTag)
                    {
                        // The type line goes raw to ConvertErrorType, without SkipLength.
                        line = lines[++i];
                        error.Type = ConvertErrorType(line);
                        continue;
                    }
                    if (line == MErrCodeTag)
                    {
                        // Code, MRI and message values pass through SkipLength, so "0:" stores an
                        // empty string.
                        line = lines[++i];
                        line = SkipLength(line);
                        Dus.Trace2("ErrCode: " + line);
                        error.ErrorCode = line;
                        continue;
                    }
                    if (line == MErrMriTag)
                    {
                        line = lines[++i];
                        line = SkipLength(line);
                        Dus.Trace2("ErrMri: " + line);
                        error.ErrorMri = line;
                        continue;
                    }
                    if (line == MErrMsgTag)
                    {
                        line = lines[++i];
                        line = SkipLength(line);
                        Dus.Trace2("ErrMsg: " + line);
                        error.ErrorMessage = line;
                        continue;
                    }
                    if (line == MJobDataTag)
                    {
                        // Job data is a fixed run of sixteen lines in exactly this order. Numbers
                        // and 0/1 flags are read raw with int.Parse, and text fields via
                        // SkipLength. A missing or reordered line throws and fails the whole read.
                        var jobAttributes = new JobAttributes();
                        Dus.Trace2("mJobDataTag seen: " + line);
                        line = lines[++i];
                        jobAttributes.MediaWidth = int.Parse(line);
                        Dus.Trace2("MediaWidth: " + jobAttributes.MediaWidth);

                        line = lines[++i];
                        jobAttributes.MediaHeight = int.Parse(line);
                        Dus.Trace2("MediaHeight: " + jobAttributes.MediaHeight);

                        line = lines[++i];
                        jobAttributes.MediaWeight = int.Parse(line);
                        Dus.Trace2("MediaWeight: " + jobAttributes.MediaWeight);

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.MediaName = line;
                        Dus.Trace2("MediaName: " + jobAttributes.MediaName);

                        line = lines[++i];
                        Dus.Trace2("IsDuplex: " + line);
                        // Any nonzero integer means true: "2" gives true, "0" gives false.
                        jobAttributes.IsDuplex = int.Parse(line) != 0;
                        Dus.Trace2("IsDuplex: " + jobAttributes.IsDuplex.ToString());

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.OutputMri = line;
                        Dus.Trace2("OutputMri: " + jobAttributes.OutputMri);

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.Staple = line;
                        Dus.Trace2("Staple: " + jobAttributes.Staple);

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.Fold = line;
                        Dus.Trace2("Fold: " + jobAttributes.Fold);

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.Punch = line;
                        Dus.Trace2("Punch: " + jobAttributes.Punch);

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.MediaType = line;
                        Dus.Trace2("MediaType: " + jobAttributes.MediaType);

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.MediaColor = line;
                        Dus.Trace2("MediaColor: " + jobAttributes.MediaColor);

                        line = lines[++i];
                        jobAttributes.MediaPunchCount = int.Parse(line);
                        Dus.Trace2("MediaPunchCount: " + jobAttributes.MediaPunchCount);

                        line = lines[++i];
                        jobAttributes.MediaCyclicity = int.Parse(line);
                        Dus.Trace2("MediaCyclicity: " + jobAttributes.MediaCyclicity);

                        line = lines[++i];
                        Dus.Trace2("IsTabInclusiveMedia: " + line);
                        jobAttributes.IsTabInclusiveMedia = int.Parse(line) != 0;
                        Dus.Trace2("IsTabInclusiveMedia: " + jobAttributes.IsTabInclusiveMedia.ToString());

                        line = lines[++i];
                        Dus.Trace2("IsInsertMedia: " + line);
                        jobAttributes.IsInsertMedia = int.Parse(line) != 0;
                        Dus.Trace2("IsInsertMedia: " + jobAttributes.IsInsertMedia.ToString());

                        line = lines[++i];
                        line = SkipLength(line);
                        jobAttributes.MediaFeedDirection = line;
                        Dus.Trace2("MediaFeedDirection: " + jobAttributes.MediaFeedDirection);
                        // Assigned only after all sixteen lines parse; an exception partway
                        // through leaves the earlier JobAttributes in error.
                        error.JobAttributes = jobAttributes;
                        continue;
                    }
                    // Unrecognised lines are traced and ignored rather than failing the read.
                    Dus.Trace2("Unknown data in line seen: " + line);
                }
            }
            catch (Exception e)
            {
                // Parse errors and running past the end land here and make the result false;
                // fields already written to error stay written.
                Dus.Trace2("Cannot read error Message from " + fileNameErrorInfo + " " + e);
                result = false;
            }
            // A file cut off before the end tag reports false even if every line it had was
            // parsed.
            if (!endSeenInFile)
            {
                result = false;
                Dus.Trace2("No Endtag seen in file: " + fileNameErrorInfo);
            }
            return result;
        }

        /// <summary>
        /// Returns the text after the first colon, e.g. "5:Jam A" gives "Jam A". With no colon,
        /// IndexOf returns -1 and Substring(0) returns the whole line. The literal "0:" yields an
        /// empty string.
        /// </summary>
        private string SkipLength(string line)
        {
            int skipPosition = line.IndexOf(':');
            string tStr = "";
            if (line != "0:")
            {
                tStr = line.Substring(skipPosition + 1);
            }
            return tStr;
        }

        /// <summary>
        /// Maps "0" to "6" onto LogType, with "5" and "6" both giving USER_ERROR. Any other text
        /// also gives USER_ERROR after a Dus.Fatal call. Matching is exact, so a prefix or spaces
        /// fall to the default.
        /// </summary>
        private LogType ConvertErrorType(string dusType)
        {
            LogType reproType;
            Dus.Trace2("ConvertErrorType: " + dusType);

            switch (dusType)
            {
                case "0":
                    reproType = LogType.ERROR;
                    break;

                case "1":
                    reproType = LogType.NONPERM_ERROR;
                    break;

                case "2":
                    reproType = LogType.MSG;
                    break;

                case "3":
                    reproType = LogType.JOB;
                    break;

                case "4":
                    reproType = LogType.AUDIT;
                    break;

                case "5":
                    reproType = LogType.USER_ERROR;
                    break;

                case "6":
                    reproType = LogType.USER_ERROR;
                    break;

                default:
                    reproType = LogType.USER_ERROR;
                    Dus.Fatal("Unknown DUS_ERR_TYPE  " + dusType);
                    break;
            }
            return reproType;
        }
    }
}
