/*
 * Converts a disk image between raw, VHD and VHDX. It first works out the input and output
 * formats, from explicit options or from path extensions, and rejects unknown or identical pairs.
 * It then dispatches on the pair to a Converter method, passing a console progress listener.
 */
using System;
using System.IO;
using DorreTor.ParserTool;
using FenvoTra.Raw.Tools;
using FenvoTra.Utils;
using Parser = DorreTor.ParserTool.Parser;
using Result = DorreTor.ParserTool.Result;

namespace DorreTor.Commands
{
  public class ConvertImage : ACommand<object>
  {
    /// <summary>
    /// Matching ignores case and accepts the extension with or without a dot: "VHDX" becomes
    /// ".vhdx" and maps to Vhdx, while ".img" gives Unknown. An empty extension counts as Raw, so a
    /// path without an extension is read as a raw image.
    /// </summary>
    private static EImageFormat _GetImageFormatFromExtension(string ext)
    {
      if (string.IsNullOrEmpty(ext)) return EImageFormat.Raw;

      EImageFormat format = EImageFormat.Unknown;

      if (!ext.StartsWith(".")) ext = "." + ext;
      ext = ext.ToLower();

      switch (ext)
      {
        case ".raw":
          format = EImageFormat.Raw;
          break;

        case ".vhd":
          format = EImageFormat.Vhd;
          break;

        case ".vhdx":
          format = EImageFormat.Vhdx;
          break;

        default:
          break;
      }

      return format;
    }

    public override string Name
    {
      get { return "convert"; }
    }

    public override string Description
    {
      get { return "Converts disk image"; }
    }

    protected override void InitializeParser(Parser parser)
    {
      parser.AddParameter(new Parameter("inPath")
      {
        LongName = "in-path",
        Description = "Path to input image.",
        ValueDescription = "PATH"
      }).AddParameter(new Parameter("inFormat")
      {
        LongName = "in-format",
        Description = "Format of input image: RAW | VHD | VHDX.",
        ValueDescription = "FORMAT",
        Required = false
      }).AddParameter(new Parameter("outPath")
      {
        LongName = "out-path",
        Description = "Path to output image.",
        ValueDescription = "PATH",
        Required = false
      }).AddParameter(new Parameter("outFormat")
      {
        LongName = "out-format",
        Description = "Format of output image: RAW | VHD | VHDX.",
        ValueDescription = "FORMAT",
        Required = false
      }).AddParameter(new Parameter("inPlace")
      {
        LongName = "in-place",
        Description = "Makes conversion on the same path and renames it if needed.",
        Switchable = true
      });
    }

    protected override object ExecuteCommand(Result result)
    {
      // A null result means --help was handled, so nothing is converted.
      if (result == null) return null;

      string inPath = (string)result.GetValue("inPath");
      string inFormat = (string)result.GetValueNoThrow("inFormat");
      string outPath = (string)result.GetValueNoThrow("outPath");
      string outFormat = (string)result.GetValueNoThrow("outFormat");
      bool inPlace = result.IsNameSet("inPlace");

      // An explicit --in-format wins over the extension: "disk.img" with --in-format=vhd is read
      // as Vhd.
      string inExt = string.IsNullOrEmpty(inFormat) ? Path.GetExtension(inPath) : inFormat;

      EImageFormat inImgFormat = _GetImageFormatFromExtension(inExt);

      if (inImgFormat == EImageFormat.Unknown) throw new Exception("Unknown input image format for path: " + inPath);

      string outExt;
      // The output format comes from --out-format, otherwise from the output path's extension.
      // With neither, a non-raw input defaults to ".raw": "disk.vhd" alone converts to raw. A raw
      // input has no default and throws.
      if (string.IsNullOrEmpty(outFormat))
      {
        if (string.IsNullOrEmpty(outPath))
        {
          if (inImgFormat == EImageFormat.Raw) throw new Exception("You must specify output format");
          outExt = ".raw";
        }
        else outExt = Path.GetExtension(outPath);
      }
      else outExt = outFormat;

      // An output path without an extension resolves to Raw here.
      EImageFormat outImgFormat = _GetImageFormatFromExtension(outExt);

      if (outImgFormat == EImageFormat.Unknown) throw new Exception("Unknown output image format for extension: " + outExt);
      // Converting to the same format is rejected before any Converter call.
      if (inImgFormat == outImgFormat) throw new Exception("Output and input formats are the same: " + inImgFormat);

      // A 20-field bar makes each '#' stand for five percent.
      var listener = new TimeListener(Value.Zero, 1000, 20);

      switch (inImgFormat)
      {
        case EImageFormat.Raw:
          switch (outImgFormat)
          {
            case EImageFormat.Vhd:
              Converter.ConvertRawToVhd(inPath, outPath, inPlace, listener);
              break;
            case EImageFormat.Vhdx:
              Converter.ConvertRawToVhdx(inPath, outPath, inPlace, listener);
              break;
          }
          break;

        case EImageFormat.Vhd:
          switch (outImgFormat)
          {
            case EImageFormat.Raw:
              Converter.ConvertVhdToRaw(inPath, outPath, inPlace, listener);
              break;
            case EImageFormat.Vhdx:
              // VHD to VHDX goes through an overload with no in-place flag, so the in-place switch
              // is refused here. The same applies to VHDX to VHD below.
              if (inPlace) throw new Exception("In place mode not supported");
              Converter.ConvertVhdToVhdx(inPath, outPath, listener);
              break;
          }
          break;

        case EImageFormat.Vhdx:
          switch (outImgFormat)
          {
            case EImageFormat.Raw:
              Converter.ConvertVhdxToRaw(inPath, outPath, inPlace, listener);
              break;
            case EImageFormat.Vhd:
              if (inPlace) throw new Exception("In place mode not supported");
              Converter.ConvertVhdxToVhd(inPath, outPath, listener);
              break;
          }
          break;
      }

      // Program prints a newline after this returns, which ends the progress line.
      return null;
    }
  }
}
