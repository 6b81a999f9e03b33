using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;  
using System.Diagnostics;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool.RLE
{

  /// <summary>
  /// Turns the picture at _stBitmapPath into an 8-bit BI_RLE8 BMP with exactly 256 palette entries.
  /// It writes to _memStream if one was given, otherwise to a file beside the source.
  /// </summary>
  internal class RLECompression
  {
    /// <summary>
    /// Explicit offsets keep the 14-byte packed file-header layout. Default alignment would place
    /// bfSize at offset 4 instead of 2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct BITMAPFILEHEADER
    {
      [FieldOffset(0)]
      public short bfType;
      [FieldOffset(2)]
      public int bfSize;
      [FieldOffset(6)]
      public short bfReserved1;
      [FieldOffset(8)]
      public short bfReserved2;
      [FieldOffset(10)]
      public int bfOffBits;
    }
    
    /// <summary>
    /// Marshals to 40 bytes, which becomes biSize and feeds the offset arithmetic below.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct BITMAPINFOHEADER
    {
      [FieldOffset(0)]
      public int biSize;          // sizeof this header structure
      [FieldOffset(4)]
      public int biWidth;         // width of the image in number of pixels
      [FieldOffset(8)]
      public int biHeight;        // heigth of the image in number of pixels            
      [FieldOffset(12)]
      public short biPlanes;      // num of planes of image, is always 1 in standard BMP    
      [FieldOffset(14)]
      public short biBitCount;    // bits per pixel, for us always 8 Bit
      [FieldOffset(16)]
      public int biCompression;   // compression, for us always BI_RLE8
      [FieldOffset(20)]
      public int biSizeImage;     // size of the bitmap image in Bytes  
      [FieldOffset(24)]
      public int biXPelsPerMeter; // resolution ppm in x 
      [FieldOffset(28)]
      public int biYPelsPerMeter; // resolution ppm in y
      [FieldOffset(32)]
      public int biClrUsed;       // no pal colors     
      [FieldOffset(36)]
      public int biClrImportant;  // the number of colors, needed to display the image ( 0 rests for biClrUsed )
    }

    private static int BI_RLE8 = 1;
    private const int ENTRIES = 256;
    private readonly string _stBitmapPath;

    private readonly bool _bDithering;
    private int _biWidth;
    private int _biHeight;
    private int _iWidthDest;
    private int _iHeightDest;
    private readonly MemoryStream _memStream;

    private readonly System.Collections.Generic.Dictionary<int, int> _colorVal2PaletteIndex =
      new System.Collections.Generic.Dictionary<int, int>();
    private readonly int[] _Pal = new int[ENTRIES];
    // The palette entries the nearest-colour search may choose: all, or the explicit colours given.
    private readonly int _nPalEntries = ENTRIES;
    
    /// <summary>
    /// When memStream is not null, the output goes there and the stream is left open for the
    /// caller. This runs after the palette set-up in the chained constructor.
    /// </summary>
    public RLECompression(string stBitmapPath, bool bDithering, 
      System.Collections.Generic.IEnumerable<uint> optExplicitlySupportedTargetColors,        
      MemoryStream memStream) : this(stBitmapPath, bDithering, optExplicitlySupportedTargetColors)
    {
      _memStream = memStream;
    }


    public RLECompression(string stBitmapPath, bool bDithering,
      System.Collections.Generic.IEnumerable<uint> optExplicitlySupportedTargetColors)
    {
      _stBitmapPath = stBitmapPath;
      _bDithering = bDithering;
      
      // index counts every item, duplicates included. A repeated colour still takes a palette
      // slot, but lookups keep its first index. Items past the 256th are not stored in _Pal, and
      // the unused slots after the last item stay black, so the nearest-colour search looks at
      // the stored items only.
      if (optExplicitlySupportedTargetColors != null)
      {
        int index = 0;
        foreach (uint color in optExplicitlySupportedTargetColors)
        {
          // The cast keeps the 32-bit pattern, so keys compare equal to the values
          // FindNearestColorInPalette returns from _Pal.
          int colorValue = (int) color;
          if (!_colorVal2PaletteIndex.ContainsKey(colorValue))
          {
            _colorVal2PaletteIndex.Add(colorValue, index);
          }
          if (index < ENTRIES)
          {
            _Pal[index] = colorValue;
          }
          ++index;
        }
        _nPalEntries = Math.Min(index, ENTRIES);
      }
      else
      {
        // The fixed table holds 256 entries, some repeated. For a repeated value the lookup keeps
        // the lowest index.
        int[] colors = new[]
        {
          0x00000000, 0x000000AA, 0x0000AA00, 0x0000AAAA, 0x00AA0000, 0x00AA00AA, 0x00AA5500, 0x00AAAAAA, 0x00555555,
          0x005555FF, 0x0055FF55, 0x0055FFFF, 0x00FF5555, 0x00FF55FF, 0x00FFFF55, 0x00FFFFFF, 0x00000000, 0x00101010,
          0x00202020, 0x00353535, 0x00454545, 0x00555555, 0x00656565, 0x00757575, 0x008A8A8A, 0x009A9A9A, 0x00AAAAAA,
          0x00BABABA, 0x00CACACA, 0x00DFDFDF, 0x00EFEFEF, 0x00FFFFFF, 0x000000FF, 0x004100FF, 0x008200FF, 0x00BE00FF,
          0x00FF00FF, 0x00FF00BE, 0x00FF0082, 0x00FF0041, 0x00FF0000, 0x00FF4100, 0x00FF8200, 0x00FFBE00, 0x00FFFF00,
          0x00BEFF00, 0x0082FF00, 0x0041FF00, 0x0000FF00, 0x0000FF41, 0x0000FF82, 0x0000FFBE, 0x0000FFFF, 0x0000BEFF,
          0x000082FF, 0x000041FF, 0x008282FF, 0x009E82FF, 0x00BE82FF, 0x00DF82FF, 0x00FF82FF, 0x00FF82DF, 0x00FF82BE,
          0x00FF829E, 0x00FF8282, 0x00FF9E82, 0x00FFBE82, 0x00FFDF82, 0x00FFFF82, 0x00DFFF82, 0x00BEFF82, 0x009EFF82,
          0x0082FF82, 0x0082FF9E, 0x0082FFBE, 0x0082FFDF, 0x0082FFFF, 0x0082DFFF, 0x0082BEFF, 0x00829EFF, 0x00BABAFF,
          0x00CABAFF, 0x00DFBAFF, 0x00EFBAFF, 0x00FFBAFF, 0x00FFBAEF, 0x00FFBADF, 0x00FFBACA, 0x00FFBABA, 0x00FFCABA,
          0x00FFDFBA, 0x00FFEFBA, 0x00FFFFBA, 0x00EFFFBA, 0x00DFFFBA, 0x00CAFFBA, 0x00BAFFBA, 0x00BAFFCA, 0x00BAFFDF,
          0x00BAFFEF, 0x00BAFFFF, 0x00BAEFFF, 0x00BADFFF, 0x00BACAFF, 0x00000071, 0x001C0071, 0x00390071, 0x00550071,
          0x00710071, 0x00710055, 0x00710039, 0x0071001C, 0x00710000, 0x00711C00, 0x00713900, 0x00715500, 0x00717100,
          0x00557100, 0x00397100, 0x001C7100, 0x00007100, 0x0000711C, 0x00007139, 0x00007155, 0x00007171, 0x00005571,
          0x00003971, 0x00001C71, 0x00393971, 0x00453971, 0x00553971, 0x00613971, 0x00713971, 0x00713961, 0x00713955,
          0x00713945, 0x00713939, 0x00714539, 0x00715539, 0x00716139, 0x00717139, 0x00617139, 0x00557139, 0x00457139,
          0x00397139, 0x00397145, 0x00397155, 0x00397161, 0x00397171, 0x00396171, 0x00395571, 0x00394571, 0x00515171,
          0x00595171, 0x00615171, 0x00695171, 0x00715171, 0x00715169, 0x00715161, 0x00715159, 0x00715151, 0x00715951,
          0x00716151, 0x00716951, 0x00717151, 0x00697151, 0x00617151, 0x00597151, 0x00517151, 0x00517159, 0x00517161,
          0x00517169, 0x00517171, 0x00516971, 0x00516171, 0x00515971, 0x00000041, 0x00100041, 0x00200041, 0x00310041,
          0x00410041, 0x00410031, 0x00410020, 0x00410010, 0x00410000, 0x00411000, 0x00412000, 0x00413100, 0x00414100,
          0x00314100, 0x00204100, 0x00104100, 0x00004100, 0x00004110, 0x00004120, 0x00004131, 0x00004141, 0x00003141,
          0x00002041, 0x00001041, 0x00202041, 0x00282041, 0x00312041, 0x00392041, 0x00412041, 0x00412039, 0x00412031,
          0x00412028, 0x00412020, 0x00412820, 0x00413120, 0x00413920, 0x00414120, 0x00394120, 0x00314120, 0x00284120,
          0x00204120, 0x00204128, 0x00204131, 0x00204139, 0x00204141, 0x00203941, 0x00203141, 0x00202841, 0x002D2D41,
          0x00312D41, 0x00352D41, 0x003D2D41, 0x00412D41, 0x00412D3D, 0x00412D35, 0x00412D31, 0x00412D2D, 0x0041312D,
          0x0041352D, 0x00413D2D, 0x0041412D, 0x003D412D, 0x0035412D, 0x0031412D, 0x002D412D, 0x002D4131, 0x002D4135,
          0x002D413D, 0x002D4141, 0x002D3D41, 0x002D3541, 0x002D3141, 0x00000000, 0x00000000, 0x00000000, 0x00000000,
          0x00000000, 0x00000000, 0x00000000, 0x00000000
        };
        for (int i = 0; i < ENTRIES; ++i)
        {
          int color = colors[i];
          if (!_colorVal2PaletteIndex.ContainsKey(color))
          {
            _colorVal2PaletteIndex.Add(color, i);
          }
          _Pal[i] = color;
        }
      }
    }

    /// <summary>
    /// Transforms the input bitmap image into an RLE8 compressed bitmap image 
    /// with the 256 colors given in _Pal
    /// </summary>
    public long CreateRLEBitmapFile()
    {
      Image image = Image.FromFile(_stBitmapPath);
      if (!(image is Bitmap))
      {
        image.Dispose();
        return 0;
      }
      Bitmap bitmap = image as Bitmap;

      // Width and height must be set before ConvertTo256Color, which sizes its buffer from them.
      _biWidth = bitmap.Size.Width;    // Number pixels width
      _biHeight = bitmap.Size.Height;  // Number pixels height
      // This also sets _iWidthDest and _iHeightDest, which GetPixel below depends on.
      int[] destinationbitmap = ConvertTo256Color(bitmap, _bDithering);
      int biBitCount = 8;             //bits required to display this image in 256 colors     
      // Rows are padded to a multiple of 4 bytes. Example: width 10 gives (80 + 31) & ~31 = 96
      // bits, which is 12 bytes per row.
      byte[] PixelArray = new byte[(_biWidth * biBitCount + 31 & ~31) / 8 * _biHeight];

      //Filling the PixelArray
      int j; // Variable for Pixelzugriff
      int i = 0; // Pixel in the PixelArray

      // A positive biHeight means bottom-up storage, so the last source row goes first.
      for (int z = _biHeight - 1; z >= 0; --z)
      {
        int nRowBytes = 0;

        //search for the 256 colors
        for (j = 0; j < _biWidth; ++j)
        {
          // The +1 skips the gutter column that ConvertTo256Color adds on the left.
          int bit = GetPixel(j + 1, z, ref destinationbitmap);
          int farbNrObj;
          Trace.Assert(_colorVal2PaletteIndex.TryGetValue(bit, out farbNrObj), "_colorVal2PaletteIndex.TryGetValue(pixel, out iObj)");
          // The array holds palette indices, not colours.
          PixelArray[i++] = (byte)farbNrObj;
          ++nRowBytes;
        }

        // Padding bytes get index 0. CompressInRLE8 jumps over them, so they never reach the
        // output.
        while (nRowBytes%4 != 0) // Filling of size multiple of 4 
        {
          PixelArray[i++] = 0;
          ++nRowBytes;
        }
      } // End of  Preparing the PixelArray

      // image and bitmap are the same object. Disposing it releases the lock Image.FromFile holds
      // on the source file.
      image.Dispose();
      bitmap.Dispose();

      // The compressor writes without bounds checks, so this buffer must cover the worst case.
      // That worst case is two bytes per pixel plus the end-of-line and end-of-bitmap escapes.
      // Example: 10×10 gives 14 × 14 × 3 = 588 bytes.
      byte[] RLEBits = new byte[(_biWidth + 4)*(_biHeight + 4) * 3];
      uint uiRLEBitsSize = 0;

      // Create an RLE compressed array Bits containing the indexes of the colors
      this.CompressInRLE8(PixelArray, ref RLEBits, ref uiRLEBitsSize);

      Stream outStream = null;
      BinaryWriter outFile = null;
      long bytesWritten = 0;

      try
      {
        BITMAPINFOHEADER bhdr = default(BITMAPINFOHEADER);
        int SIZE_BHDR = Marshal.SizeOf<BITMAPINFOHEADER>(bhdr);

        //Define BITMAPINFOHEADER
        bhdr.biSize = SIZE_BHDR;                         //Size of the structure
        bhdr.biPlanes = 1;                               // Planes (1 is supported)
        bhdr.biBitCount = 8;                             //number of bits required to indicate the color 
        bhdr.biCompression = BI_RLE8; // Compression
        // For RLE, biSizeImage is the compressed byte count, not width × height.
        bhdr.biSizeImage = (int) uiRLEBitsSize;          // Image Size     
        bhdr.biClrUsed = ENTRIES;                        //No of colors as in our case it was 256
        bhdr.biClrImportant = ENTRIES;                   //important color that is the number of colors required to dsipaly the image
        bhdr.biXPelsPerMeter = 0;
        bhdr.biYPelsPerMeter = 0;
        bhdr.biWidth = _biWidth;                             //Image Width
        bhdr.biHeight = _biHeight;                           //Image Height

        //Define BITMAPFILEHEADER
        BITMAPFILEHEADER fhdr;
        // The header is written as exactly 14 bytes rather than its marshalled size, which may be
        // padded.
        int SIZE_FHDR = 14; // header has 14 bytes
        // 0x4D42 is the little-endian 'BM' signature.
        fhdr.bfType = 0x4D42; //formating to meet the .bmp format specification
        // Example: 14 + 40 + 256 × 4 = 1078, plus the RLE size. bfOffBits below is the same 1078.
        fhdr.bfSize = SIZE_FHDR + bhdr.biSize + bhdr.biClrUsed*4 + bhdr.biSizeImage;
        fhdr.bfReserved1 = 0; 
        fhdr.bfReserved2 = 0;
        fhdr.bfOffBits = SIZE_FHDR + bhdr.biSize + bhdr.biClrUsed*4;

        //file is BMP
        //replace it with .bmp
        string filenameOut = _stBitmapPath.Remove(_stBitmapPath.Length - Path.GetExtension(_stBitmapPath).Length);
        // The extension is dropped, whatever its length. Example: "logo.png" becomes "logoRLE.bmp".
        filenameOut += "RLE.bmp";           // Generate Filename for the new Bitmap                            
        if (_memStream != null)
          outStream = _memStream;
        else
          outStream = new AuthFileStream(filenameOut, FileMode.Create);
        if (outStream != null)
        {
          // Only byte arrays are written, so the encoding has no effect.
          outFile = new BinaryWriter(outStream, Encoding.UTF8);                  
          // Write the BitmapFileHeader
          IntPtr ptr = Marshal.AllocHGlobal(SIZE_FHDR + 4);
          // The unmanaged buffer is larger than 14 bytes so StructureToPtr has room for the padded
          // marshalled size. Only the first 14 bytes are copied out.
          Marshal.StructureToPtr(fhdr, ptr, false);
          byte[] buffer = new byte[SIZE_FHDR + 4];
          Marshal.Copy(ptr, buffer, 0, SIZE_FHDR);
          outFile.Write(buffer, 0, SIZE_FHDR);
          if (ptr != IntPtr.Zero)
            Marshal.FreeHGlobal(ptr);
          bytesWritten += SIZE_FHDR;

          //  Write the BitmapInfoHeader
          ptr = Marshal.AllocHGlobal(SIZE_BHDR);
          Marshal.StructureToPtr(bhdr, ptr, false);
          buffer = new byte[SIZE_BHDR];
          Marshal.Copy(ptr, buffer, 0, SIZE_BHDR);
          outFile.Write(buffer, 0, SIZE_BHDR);
          if (ptr != IntPtr.Zero)
            Marshal.FreeHGlobal(ptr);
          bytesWritten += SIZE_BHDR;

          // Write the color values
          buffer = new byte[ ENTRIES * 4 ];
          for (int z = 0; z < ENTRIES; z++)
          {
            // On little-endian machines the bytes come out blue, green, red, alpha, which is
            // RGBQUAD order. The fourth byte is forced to 0 because it is reserved.
            byte[] bytes = BitConverter.GetBytes(_Pal[z]);
            for (int k = 0; k < 4; ++k)
            {
              if (k == 3)
              {
                buffer[z*4 + k] = 0;
              }
              else
              {
                buffer[z * 4 + k] = bytes[k];
              }
            }
          }
          outFile.Write(buffer, 0, ENTRIES * 4);
          bytesWritten += ENTRIES * 4;

          // Write the compressed image
          outFile.Write(RLEBits, 0, (int) uiRLEBitsSize); //write the bits
          bytesWritten += uiRLEBitsSize;

          // Closing a BinaryWriter closes its stream. A caller's memory stream is therefore left
          // open, positioned at its end.
          if (_memStream == null)
          {
            outFile.Close();
            outStream.Close();
          }
        }
      }
      catch (Exception)
      {
        // The streams are closed and the error goes on to the caller.
        if (outFile != null)
        {
          outFile.Close();
        }
        if (_memStream == null && outStream != null)
        {
          outStream.Close();
        }
        throw;
      }
      // Returns 0 when the file is not a Bitmap, otherwise the number of bytes written.
      return bytesWritten;
    }

    /// <summary>
    /// Test if the bit at position pos is at the end of Line
    /// Important for the compression 
    /// </summary>
    private bool EndOfLine (uint pos)
    {
      // Adjust the position for the stored multiple of 4 size.
      if (_biWidth % 4 != 0)
      {
        // pos indexes the padded array. Example: width 10 gives a stride of 12, so pos 21 maps to
        // 9 and is the last pixel of row 1.
        uint tempX = (uint) _biWidth;
        tempX = tempX + 4 - (tempX%4);
        pos = pos%tempX;
      }

      // The position need to be in the new order width instead of the order yx
      return ((pos+1) % _biWidth == 0);
    }

    /// <summary>
    /// Sets a new color value to this bit, bit is given by bitposition x,y in dest
    /// </summary>
    private void SetPixel(int x, int y, ref int[] dest, int color)
    {
      // Storage is column-major. Example: source 10×5 gives a 12×6 buffer, so (4,2) lands at 4 × 6
      // + 2 = 26.
      dest[x * _iHeightDest + y] = color;
    }

    /// <summary>
    /// Returns the color of the pixel in dest, bit position x,y 
    /// </summary>
    private int GetPixel(int x, int y, ref int[] dest)
    {
      return (dest[x * _iHeightDest + y]);
    }

    /// <summary>
    /// The compression function
    /// This is a fast RLE8 compression algorithm
    /// </summary>
    private void CompressInRLE8(byte[] pSrcBits, ref byte[] pRLEBits, ref uint uiRLESize)
    {
      // Follows BMP RLE8. A pair (n, v) repeats v n times. Escapes are 0,0 for end of line and 0,1
      // for end of bitmap. 0,n with n of 3 or more starts n literal bytes, padded to an even
      // length.
      uint actbit = 0; // actual bit position in the new bitmap

      //PixelArray has now the index of the bit with the closest color
      uint i = 0;

      //encoding
      for (int y = 0; y < _biHeight; ++y) //for each row
      {
        bool bEndOfRow = false;
        while (!bEndOfRow) 							//while this row isn't finished
        {
          // a run of repeated bits starts at actbit
          bool bRepeat = false;

          //if this is the end of the line
          if (EndOfLine(actbit))
          {
            // A lone last pixel is written as a run of 1, because absolute mode needs at least 3
            // bytes.
            pRLEBits[i++] = 1;
            pRLEBits[i++] = pSrcBits[actbit];
            ++actbit;
            bEndOfRow = true;
          }
          else if (pSrcBits[actbit] != pSrcBits[actbit + 1])
          {
            if (EndOfLine(actbit + 1))
            {
              // The same applies to two differing pixels at the row end.
              pRLEBits[i++] = 1;
              pRLEBits[i++] = pSrcBits[actbit++];
              pRLEBits[i++] = 1;
              pRLEBits[i++] = pSrcBits[actbit++];
              bEndOfRow = true;
            }
            else if (pSrcBits[actbit + 1] == pSrcBits[actbit + 2])
            {
              // The next two pixels match, so this pixel is written alone and the repeat run
              // starts at actbit + 1.
              pRLEBits[i++] = 1;
              pRLEBits[i++] = pSrcBits[actbit++];
              bRepeat = true;
            }
            else
            {
              uint j;
              // A literal run is capped at 255 because its count is one byte.
              for (j = 2; j <= 254; ++j)
              {

                //if this is the end of the line
                if (EndOfLine(actbit + j))
                {
                  pRLEBits[i++] = 0;
                  // j is at least 2 here, so the count is at least 3 and never collides with the
                  // 0,1 and 0,2 escapes.
                  pRLEBits[i++] = (byte) (j + 1);

                  for (uint k = j + 1; k > 0; --k)
                  {
                    pRLEBits[i++] = pSrcBits[actbit++];
                  }

                  //padding
                  if ((j + 1) % 2 != 0)
                    pRLEBits[i++] = 0;

                  bEndOfRow = true;
                  break;
                }

                //three equal bits follow before the end of the line
                if (!EndOfLine(actbit + j + 1) && pSrcBits[actbit + j] == pSrcBits[actbit + j + 1] &&
                    !EndOfLine(actbit + j + 2) && pSrcBits[actbit + j + 1] == pSrcBits[actbit + j + 2])
                {
                  // Stops the literal just before the three equal pixels. When j is 2, the literal
                  // stays at the minimum of 3 and the run starts one pixel later.
                  if (j > 2)
                    --j;
                  pRLEBits[i++] = 0;
                  pRLEBits[i++] = (byte) (j + 1);

                  for (uint k = j + 1; k > 0; --k)
                  {
                    pRLEBits[i++] = pSrcBits[actbit++];
                  }

                  //padding
                  if ((j + 1) % 2 != 0)
                    pRLEBits[i++] = 0;

                  bRepeat = true;
                  break;
                }
              }

              // j reaches 255 only when the loop found no break, which means 255 literal pixels.
              if (j == 255)
              {  //no end of the different bits found
                pRLEBits[i++] = 0;
                pRLEBits[i++] = (byte) j;

                for (uint k = j; k > 0; --k)
                {
                  pRLEBits[i++] = pSrcBits[actbit++];
                }

                //padding
                if (j % 2 != 0)
                  pRLEBits[i++] = 0;
              }
            }
          }
          else
          {
            bRepeat = true;
          }

          if (bRepeat)
          {
            uint j;
            for (j = 1; j <= 254; ++j) //we've repeated a bit
            {
              // On entry actbit is never the row's last pixel, so actbit + j stays inside the row.
              if ( pSrcBits[actbit + j] != pSrcBits[actbit] )
                break; //if this bit is different

              if ( EndOfLine (actbit + j))
              {
                pRLEBits[i++] = (byte) (j + 1);
                pRLEBits[i++] = pSrcBits[actbit];
                actbit += j + 1;
                bEndOfRow = true;
                break;
              }
            }

            if (!bEndOfRow)
            {  //a different bit or no more bits found
              // j is 255 when the loop ran out, so the run count stays within one byte.
              pRLEBits[i++] = (byte) j;
              pRLEBits[i++] = pSrcBits[actbit];
              actbit += j;
            }
          }
        }

        // Try to write a new DWORD, we have to fill bits
        // because every dwords consits of max 4 bytes
        // End of line has to be set
        if (actbit %4 != 0)
        {
          // Skips the padding bytes. Example: width 10 gives actbit 10, which becomes 12.
          actbit += 4 - actbit % 4;
        }

        // End of line arrived, so we set the two bytes for new line
        pRLEBits[i++] = 0;
        pRLEBits[i++] = 0;
      }

      // We done all bits, so we can set the two bytes for end of file
      pRLEBits[i++] = 0;
      pRLEBits[i++] = 1;

      // We set the new size of the image
      uiRLESize = i;

    } // End of compressInRLE8

    /// <summary>
    /// Returns the index of the nearest color in the 256 color palette
    /// </summary>
    private int FindNearestColorInPalette(Color color)
    {
      // nearest color index
      int index = 0;

      // squared distance to nearest color
      int sqDist = int.MaxValue;

      // loop through entries until we find a zero distance
      for (int i = 0; i < _nPalEntries && sqDist > 0; i++)
      {
        // get the palette color
        Color p = Color.FromArgb(_Pal[i]);

        // calculate the color delta
        int deltaR = p.R - color.R, deltaG = p.G - color.G, deltaB = p.B - color.B;

        // calculat the squared distance
        int sqDelta = deltaR * deltaR + deltaG * deltaG + deltaB * deltaB;

        // if this is shorter...
        if (sqDelta < sqDist)
        {
          // save the index
          index = i;

          // save the distance
          sqDist = sqDelta;
        }
      }

      // sanity check
      if (index >= 0 && index < ENTRIES) return (_Pal[index]);

      return (_Pal[0]);
    }

    /// <summary>
    /// Converts the image to a 256 colors image
    /// </summary>
    private int[] ConvertTo256Color(Bitmap bitmap, bool bDithering)
    {
      // The buffer has one gutter column on each side and one extra row below. These absorb
      // diffused error without edge checks and are never output.
      int xSrc = _biWidth;
      int ySrc = _biHeight;

      _iWidthDest = xSrc + 2;
      _iHeightDest = ySrc + 1;

      // Temporary destination bitmap
      int[] bitmapDest = new int[_iWidthDest * _iHeightDest];

      for (int iy = 0; iy < ySrc; ++iy )
      {
        for (int ix = 0; ix < xSrc; ++ix)
        {

          Color color = bitmap.GetPixel(ix, iy); //get the real color
          if (!bDithering)
          {
            // This returns the palette colour value, not its index; CreateRLEBitmapFile maps it to
            // an index. Only RGB is compared, and ties go to the lower index.
            int plColor = FindNearestColorInPalette(color);
            SetPixel(ix + 1, iy, ref bitmapDest, plColor);
          }
          else
          {
            // The raw colour is quantized later during the dithering pass.
            SetPixel(ix + 1, iy, ref bitmapDest, color.ToArgb());
          }

        }
      }

      // Without dithering the buffer already holds palette values.
      if (!bDithering)
        return (bitmapDest);

      // Fill the additional first column with light gray
      for (int iy = 0; iy < ySrc; ++iy)
      {
        SetPixel(0, iy, ref bitmapDest, unchecked((int) 0xffcdcdcd));
      }


      // Floyd & Steinberg dithering algorithm

      bool lr = false;

      //Initilize lapixel pointer depending if it will go L->R or R->L
      int iylapixel = 1, ixlapixel = _iWidthDest - 1, step = 1;

      // travel through destinaation bitmap image
      for (int iy = 0; iy < _iHeightDest - 1; iy++)
      {
        if (bDithering)
        {
          // at the end of the row
          if ((iy % 2) == 0)
          {
            // Even rows run left to right over columns 1 to width. Odd rows run right to left over
            // columns width to 1.
            iylapixel = 1;
            ixlapixel = _iWidthDest - 1;
            step = 1;
            lr = true;
          }
          else
          {
            iylapixel = _iWidthDest - 2;
            ixlapixel = 0;
            step = -1;
            lr = false;
          }
        }

        //Convert each pixel of the passed row, and Distribute error
        for (int i = iylapixel; lr ? (i < ixlapixel) : (i > ixlapixel); i += step)
        {

          //Get passed pixel
          int lColHex = GetPixel(i, iy, ref bitmapDest);
          Color lColor = Color.FromArgb(lColHex);

          //Calculate/Convert current pixel
          int lCalcPixel = FindNearestColorInPalette(lColor);
          Color lNewColor = Color.FromArgb(lCalcPixel);

          //Save Pixel in new bitmap(Full Color)
          SetPixel(i, iy, ref bitmapDest, lCalcPixel);

          if (bDithering)
          {
            // get dither values
            byte br = lColor.R, bg = lColor.G, bb = lColor.B;
            // The error is the source colour minus the palette colour, per channel. It may be
            // negative.
            byte pr = lNewColor.R, pg = lNewColor.G, pb = lNewColor.B;

            //calculate error
            double lErrR = br - pr, lErrG = bg - pg, lErrB = bb - pb;

            /*
             * Floyd-Steinberg Dithering           
                                 Pixel    7/16
              3/16    5/16    1/16
             */

            // Calculate 7/16th error to next pixel
            //Get next pixel (based on travelling direction)
            if (lr)
            {
              // At the row ends this neighbour is a gutter column.
              lColHex = GetPixel(i + 1, iy, ref bitmapDest);
            }
            else
            {
              lColHex = GetPixel(i - 1, iy, ref bitmapDest);
            }
            //Get RGB of next pixel 
            lColor = Color.FromArgb(lColHex);
            // Each result is clamped to 0–255, and the byte cast drops fractions. Example: R 200
            // quantized to 170 gives an error of 30. A neighbour with R 100 becomes 100 + 13.125,
            // stored as 113.
            br = lColor.R; bg = lColor.G; bb = lColor.B;


            //Calculate New color value combining error and test is byte limit is exceeded
            if ((br + (0.4375 * lErrR)) > 0xff)
              pr = 0xff;
            else if ((br + (0.4375 * lErrR)) < 0)
              pr = 0;
            else
              pr = (byte) (br + (0.4375 * lErrR));

            //Same with G
            if ((bg + (0.4375 * lErrG)) > 0xff)
              pg = 0xff;
            else if ((bg + (0.4375 * lErrG)) < 0)
              pg = 0;
            else
              pg = (byte) (bg + (0.4375 * lErrG));

            //Same with B     
            if ((bb + (0.4375 * lErrB)) > 0xff)
              pb = 0xff;
            else if ((bb + (0.4375 * lErrB)) < 0)
              pb = 0;
            else
              pb = (byte) (bb + (0.4375 * lErrB));

            //Create the temp color
            Color ltempPixel = Color.FromArgb(0xff, pr, pg, pb);


            //Save pixel(full color)
            if (lr)
            {
              // The alpha of 0xff is ignored when this pixel is quantized later.
              SetPixel(i + 1, iy, ref bitmapDest, ltempPixel.ToArgb());
            }
            else
            {
              SetPixel(i - 1, iy, ref bitmapDest, ltempPixel.ToArgb());
            }

            // Calculate 3/16th error to next pixel
            //Get next pixel (based on travelling direction)
            if (lr)
            {
              // 3/16 goes to the pixel behind, in the next row.
              lColHex = GetPixel(i - 1, iy + 1, ref bitmapDest);
            }
            else
            {
              lColHex = GetPixel(i + 1, iy + 1, ref bitmapDest);
            }
            //Get RGB of next pixel 
            lColor = Color.FromArgb(lColHex);
            br = lColor.R; bg = lColor.G; bb = lColor.B;

            //Calculate New color value combining error and test is byte limit is exceeded
            if ((br + (0.1875 * lErrR)) > 0xff)
              pr = 0xff;
            else if ((br + (0.1875 * lErrR)) < 0)
              pr = 0;
            else
              pr = (byte) (br + (0.1875 * lErrR));
            //Same with G
            if ((bg + (0.1875 * lErrG)) > 0xff)
              pg = 0xff;
            else if ((bg + (0.1875 * lErrG)) < 0)
              pg = 0;
            else
              pg = (byte) (bg + (0.1875 * lErrG));

            //Same with B     
            if ((bb + (0.1875 * lErrB)) > 0xff)
              pb = 0xff;
            else if ((bb + (0.1875 * lErrB)) < 0)
              pb = 0;
            else
              pb = (byte) (bb + (0.1875 * lErrB));

            //Create the temp color
            ltempPixel = Color.FromArgb(255, pr, pg, pb);

            //Save pixel(full color)
            if (lr)
            {
              SetPixel(i - 1, iy + 1, ref bitmapDest, ltempPixel.ToArgb());
            }
            else
            {
              SetPixel(i + 1, iy + 1, ref bitmapDest, ltempPixel.ToArgb());
            }

            //Get pixel to the bottom (normal travel)
            lColHex = GetPixel(i, iy + 1, ref bitmapDest);
            // 5/16 goes directly below. The last source row feeds the extra row.
            lColor = Color.FromArgb(lColHex);
            br = lColor.R; bg = lColor.G; bb = lColor.B;

            //Calculate New color value combining error and test is byte limit is exceeded
            if ((br + (0.3125 * lErrR)) > 0xff)
              pr = 0xff;
            else if ((br + (0.3125 * lErrR)) < 0)
              pr = 0;
            else
              pr = (byte) (br + (0.3125 * lErrR));
            //Same with G
            if ((bg + (0.3125 * lErrG)) > 0xff)
              pg = 0xff;
            else if ((bg + (0.3125 * lErrG)) < 0)
              pg = 0;
            else
              pg = (byte) (bg + (0.3125 * lErrG));

            //Same with B     
            if ((bb + (0.3125 * lErrB)) > 0xff)
              pb = 0xff;
            else if ((bb + (0.3125 * lErrB)) < 0)
              pb = 0;
            else
              pb = (byte) (bb + (0.3125 * lErrB));

            //Create the temp color
            ltempPixel = Color.FromArgb(255, pr, pg, pb);

            //Save pixel(full color)
            SetPixel(i, iy + 1, ref bitmapDest, ltempPixel.ToArgb());

            //Calc the next lower right
            if (lr)
            {
              // 1/16 goes ahead and below.
              lColHex = GetPixel(i + 1, iy + 1, ref bitmapDest);
            }
            else
            {
              lColHex = GetPixel(i - 1, iy + 1, ref bitmapDest);
            }
            lColor = Color.FromArgb(lColHex);
            br = lColor.R; bg = lColor.G; bb = lColor.B;

            //Calculate New color value combining error and test is byte limit is exceeded
            if ((br + (0.0625 * lErrR)) > 0xff)
              pr = 0xff;
            else if ((br + (0.0625 * lErrR)) < 0)
              pr = 0;
            else
              pr = (byte) (br + (0.0625 * lErrR));
            //Same with G
            if ((bg + (0.0625 * lErrG)) > 0xff)
              pg = 0xff;
            else if ((bg + (0.0625 * lErrG)) < 0)
              pg = 0;
            else
              pg = (byte) (bg + (0.0625 * lErrG));

            //Same with B     
            if ((bb + (0.0625 * lErrB)) > 0xff)
              pb = 0xff;
            else if ((bb + (0.0625 * lErrB)) < 0)
              pb = 0;
            else
              pb = (byte) (bb + (0.0625 * lErrB));

            //Create the temp color
            ltempPixel = Color.FromArgb(0xff, pr, pg, pb);

            //Save pixel(full color)
            if (lr)
              SetPixel(i + 1, iy + 1, ref bitmapDest, ltempPixel.ToArgb());
            else
              SetPixel(i - 1, iy + 1, ref bitmapDest, ltempPixel.ToArgb());
          }
        }
      }
      //Return the converted image 
      return (bitmapDest);
    }   //Method ConvertTo256Color
  } // End of class RLECompression
}
// eof
