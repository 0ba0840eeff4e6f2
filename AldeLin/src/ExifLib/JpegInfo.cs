using System;
using System.Resources;
using AldeLin.Utils;

namespace ExifLib
{
  //Jpeg marker codes
  public static class JpegId
  {
    /// <summary>
    /// Each JPEG marker is 0xFF followed by one of these codes.
    /// </summary>
    public const int START = 0xff;
    public const int SOI = 0xd8;
    public const int SOS = 0xda;
    public const int EOI = 0xd9;
    public const int COM = 0xfe;
    public const int JFIF = 0xe0;
    public const int EXIF = 0xe1;
    public const int IPTC = 0xED;
  }

  public enum ExifIFD
  {
    /// <summary>
    /// Tag numbers of the pointers to the Exif and GPS sub-IFDs.
    /// </summary>
    Exif = 0x8769,
    Gps = 0x8825
  }

  public enum ExifTagFormat
  {
    /// <summary>
    /// TIFF field types, numbered from 1 in this fixed order. NUM_FORMATS equals DOUBLE, which is
    /// 12.
    /// </summary>
    BYTE=1,
    STRING,
    USHORT,
    ULONG,
    URATIONAL,
    SBYTE,
    UNDEFINED,
    SSHORT,
    SLONG,
    SRATIONAL,
    SINGLE,
    DOUBLE,
    NUM_FORMATS = DOUBLE,
    
  }

  /// <summary>
  /// Auto is On and Off combined (0x18), so these mode bits must be tested together rather than
  /// singly.
  /// </summary>
  [Flags]
  public enum ExifFlash
  {
    No = 0x0000,
    Fired = 0x0001,
    StrobeReturnLightDetected = 0x0006,
    On= 0x0008,
    Off= 0x0010,
    Auto= 0x0018,
    FlashFunctionPresent = 0x0020,
    RedEyeReduction = 0x0040
  }

  public enum ExifUnit
  {
    Undefined = 0x0001,
    Inch = 0x0002,
    Centimeter = 0x0003
  }

  public enum ExifOrientation
  {
    TopLeft = 0x0001,
    BottomRight = 0x0003,
    TopRight = 0x006,
    BottomLeft = 0x0008,
    Undefined = 0x0009
  }

  public enum ExifGpsLatitudeRef
  {
    Unknown = 0x0000,
    North = 0x0001,
    South = 0x0002
  }

  public enum ExifGpsLongitudeRef
  {
    Unknown = 0x0000,
    East = 0x0001,
    West = 0x0002
  }

  public enum ExifId
  {
    /// <summary>
    /// -1 lies outside the 16-bit tag range, so it cannot collide with a real tag.
    /// </summary>
    Unknown = -1,

    // TIFF Rev. 6.0 Attribute Information (Exif IFD0).
    ImageWidth = 0x0100,
    ImageHeight = 0x0101,
    Orientation = 0x0112,
    XResolution = 0x011a,
    YResolution = 0x011b,
    ResolutionUnit = 0x0128,
    DateTime = 0x0132,

    // Other Attribute IFD0
    Description = 0x010e,
    Make = 0x010f,
    Model = 0x0110,
    Software = 0x0131,
    Artist = 0x013b,

    // Exif Thumbnail Attribute Information
    ThumbnailOffset = 0x0201,
    ThumbnailLength = 0x0202,


        // Tag Support Levels (2) - Baseline Tag Support Level1 
    ExposureTime =  0x829a,  // Exif Attribute (IFD0-Exif).
    FNumber =  0x829d,  // Exif Attribute (IFD0-Exif).
  

    // Tag Support Levels (3) - Baseline Tag Support Level2 
    Copyright = 0x8298,
    FlashUsed = 0x9209,  // check flash bit.


    // Other Attribute IFD0-Exif
    // Tag Support Levels (2) - Baseline Tag Support Level1 
    UserComment = 0x9286,
	
  }

}
