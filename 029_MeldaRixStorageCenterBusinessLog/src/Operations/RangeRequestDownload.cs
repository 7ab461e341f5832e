/*
 * Turns a download request's range inputs into a begin and end byte position within a file of
 * known size. Separate start and length values take priority. When the start is missing or
 * unparseable, a Range header string is parsed instead. Positions past the end are clamped to the
 * last byte. A bad first position, or a begin after the end, throws RangeNotSatisfiableException
 * carrying the file size and the range text.
 */
using System;
using MeldaRix.StorageCenter.BusinessLogic.Exceptions;

namespace MeldaRix.StorageCenter.BusinessLogic.Operations
{
  public class RangeRequestDownload
  {
    public bool IsRangeRequest { get; set; }
    public long RangeBegin { get; set; }
    public long RangeEnd { get; set; }
    public long FileSize { get; set; }

    /// <summary>
    /// FileSize must be set before parsing, because every bound check and clamp reads it.
    /// </summary>
    public RangeRequestDownload(string startRange, string lenRange, string range, long fileSize)
    {
      FileSize = fileSize;
      ParseRequest(startRange, lenRange, range);
    }

    private void ParseRequest(string startRangeValue, string lenRangeValue, string range)
    {
      // A start of -1 means absent or unparseable, and it sends parsing down the header path
      // instead.
      long startRange = LongOrMinusOne(startRangeValue);
      long lenRange = LongOrMinusOne(lenRangeValue);
      if (startRange != -1)
      {
        //support to alternative-syntax
        var rangeStr = "start=" + startRangeValue + "; " + "len=" + lenRangeValue;
        if (startRange < 0 || startRange > FileSize-1)
        {
          throw new RangeNotSatisfiableException(FileSize, rangeStr, "The first byte position in the range is invalid.");
        }

        if (lenRange == -1)
        {
          // With no length, the range runs to the end of the file: start 100 on a 1000-byte file
          // gives a length of 900 and an end of 999.
          lenRange = FileSize - startRange;
        }
        var rangeEnd = startRange + lenRange - 1;
        if (rangeEnd > FileSize-1) rangeEnd = FileSize -1;
        if (rangeEnd < startRange)
        {
          throw new RangeNotSatisfiableException(FileSize, rangeStr, "The first byte position in the range cannot be greater than the last one.");
        }
        IsRangeRequest = !(startRange == 0 && rangeEnd > FileSize - 1);
        if (IsRangeRequest)
        {
          RangeBegin = startRange;
          RangeEnd = rangeEnd;
        }
      }
      else
      {
        ParseRequestHeaderRange(range);
      }
    }

    private void ParseRequestHeaderRange(string range)
    {
      var rangeStr = range;
      if (rangeStr == string.Empty)
      {
        IsRangeRequest = false;
        return;
      }

      IsRangeRequest = true;
      // Only the first comma-separated range is used: "bytes=0-99,200-299" splits to ["0","99"].
      var rangeParsed = range.Replace("bytes=", string.Empty).Split(',')[0].Split('-');
      if (rangeParsed.Length > 2)
      {
        throw new RangeNotSatisfiableException(FileSize, rangeStr, "The range is incorrect.");
      }

      if (string.Empty == rangeParsed[0] && string.Empty == rangeParsed[1])
      {
        IsRangeRequest = false;
        return;
      }
      if (string.Empty == rangeParsed[0])
      {
        // A suffix range counts back from the end: "-500" on a 1000-byte file gives bytes 500 to
        // 999.
        RangeBegin = FileSize - long.Parse(rangeParsed[1]);
        RangeEnd = FileSize - 1;
      }
      else if (string.Empty == rangeParsed[1])
      {
        RangeBegin = long.Parse(rangeParsed[0]);
        RangeEnd = FileSize - 1;
      }
      else
      {
        RangeBegin = long.Parse(rangeParsed[0]);
        RangeEnd = long.Parse(rangeParsed[1]);
      }

      if (RangeEnd >= FileSize)
      {
        RangeEnd = FileSize - 1;
      }

      if (RangeBegin < 0 || RangeBegin >= FileSize)
      {
        throw new RangeNotSatisfiableException(FileSize, rangeStr, "The first byte position in the range is invalid.");
      }

      if (RangeBegin > RangeEnd)
      {
        throw new RangeNotSatisfiableException(FileSize, rangeStr, "The first byte position in the range cannot be greater than the last one.");
      }
    }

    private long LongOrMinusOne(string value)
    {
      try
      {
        // Any parse failure is caught, so malformed input yields -1 rather than an exception.
        return value == null ? -1 : long.Parse(value);
      } catch { }
      return -1;

    }
  }
}
