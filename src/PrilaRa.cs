/*
 * Resizes an image file from the command line and prints the resulting size as widthxheight, or
 * only the source size with /Size. Main parses switches and up to two positional file names into
 * local flags, loads the source, derives the target dimensions, then builds the new bitmap either
 * by scaling or by the thumbnail method. The result is saved in the source's own format, to the
 * source path when no destination is given. The process returns 0 on success or help and -1 on any
 * reported error.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace AM
{
    class PrilaRa
    {
        /// <summary>
        /// Abort callback for GetThumbnailImage; returning false never asks the thumbnail
        /// generation to stop.
        /// </summary>
        public static bool ThumbnailCallback()
        {
            return false;
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Help is shown for no arguments, more than nine, or /? or /help (any case for /help)
            // as the first argument, and that counts as success.
            if (args.Length < 1 || args.Length > 9 || args[0]=="/?" || args[0].ToLower()=="/help")
            {
                Console.Write("PrilaRa version 1.0\n"
                            + "This program resizes an image and returns the resulting image size.\n"
                            + "\n"
                            + "Usage:\n"
                            + "PrilaRa SourceFile [DestinationFile] [/Resize widthXheight]\n" 
                            + "[/NoAutoAspect] [/Thumbnail] [/Size]\n"
                            + "\n"
                            + "Example: PrilaRa largeimage.jpg smallimage.jpg /Resize 640x480\n"
                            + "This would resize largeimage.jpg to smallimage.jpg with\n"
                            + "its width and height being proportional to source width and height\n"
                            + "and neither width exceeding 640 or height exceeding 480.\n"
                            + "\n"
                            + "If DestinationFile is not specified we save the resized image to\n" 
                            + "SourceFile.\n"
                            + "\n"
                            + "If /Resize widthXheight is not specified we resize the image\n"
                            + "to its current size. You may want to use this to reduce an image's\n"
                            + "filesize. Both width and height do not need to be specified together.\n"
                            + "You could specify just /Resize x100 to make the height 100 and the width\n"
                            + "proportional to that. When both width and height are specified the\n"
                            + "original aspect ratio is maintained with the smaller of the width or\n"
                            + "height being the base measurement for SourceFiles whose proportions\n" 
                            + "don't match the target width:height ratio (ex. 576x768 when resized\n"
                            + "to 100x75 will result in 56x75 size).\n"
                            + "\n"
                            + "If /NoAutoAspect is specified we will not automatically adjust\n"
                            + "the image dimensions. This switch may only be used if\n"
                            + "both width and height are specified.\n"
                            + "\n"
                            + "If /Thumbnail is specified the GetThumbnailImage method is used.\n"
                            + "This is recommended if you're resizing an image to a small\n"
                            + "size (100x75).\n"
                            + "\n"
                            + "If /Size is specified we will return the dimensions of SourceFile. We\n"
                            + "will not resize the image.\n"
                            + "\n"
                            + "\n"
                            + "Copyright 2003 by Bluefin Software - http://bluefin.example - help@bluefin.example\n");
                return 0;
            }
            
            Image SrcImage;
            // ResizeReturn true selects scaling through the Bitmap constructor and false selects
            // GetThumbnailImage; SizeReturn skips resizing entirely; Resize records that /Resize
            // was given.
            bool AutoAspect=true,
                 ResizeReturn=true,
                 SizeReturn=false,
                 Resize=false;

            string SrcFilename="", 
                   DestFilename="";
            // A value of 0 means that dimension was not supplied and is derived later from the
            // other one.
            double Width=0, 
                   Height=0;

            // Get the command line options.
            for (int i=0; i<=args.Length-1; i++)
            {
                switch (args[i].ToLower())
                {
                    case "/resize":
                        // A /Resize with nothing after it is ignored rather than reported.
                        if (i==args.Length-1) continue;
                        // Either number may be empty, so "x100", "640x" and even "x" all match;
                        // the separator may be upper or lower case.
                        Match Res=Regex.Match(args[i+1], "^(?<width>[0-9]*)[Xx](?<height>[0-9]*)$");
                        // if the next argument is not a size, report an error
                        if (Res.Length==0)
                        {
                            Console.Write("Error: Invalid parameter after /Resize");
                            return -1;
                        }
                        // An empty group becomes 0 so the aspect logic below computes that side.
                        Width=Res.Groups["width"].Length==0 ? 0 : int.Parse(Res.Groups["width"].Value);
                        Height=Res.Groups["height"].Length==0 ? 0 : int.Parse(Res.Groups["height"].Value);
                        // Skip the size argument already consumed so it is not taken as a file
                        // name.
                        i+=1;
                        Resize=true;
                        break;
                    case "/noautoaspect":
                        // This only sees sizes parsed so far, so /NoAutoAspect must come after
                        // /Resize on the command line.
                        if (Width==0 || Height==0)
                        {
                            Console.Write("Error: Both width and height must be specified to use /noAutoAspect");
                            return -1;
                        }
                        AutoAspect=false;
                        break;
                    case "/thumbnail":
                        ResizeReturn=false;
                        break;
                    case "/size":
                        SizeReturn=true;
                        break;
                    default:
                        // Anything that is not a known switch, including a misspelled one, is
                        // taken as SourceFile, then DestinationFile; a third such argument is an
                        // error.
                        if (SrcFilename.Length==0)
                        {
                            SrcFilename=args[i];
                        }
                        else if (DestFilename.Length==0)
                        {
                            DestFilename=args[i];
                        }
                        else
                        {
                            Console.Write("Error: Illegal argument: " + args[i]);
                            return -1;
                        }
                        break;
                }
            }
            // With no destination the result overwrites the source file.
            if (DestFilename == "") DestFilename = SrcFilename;

            try
            {
                SrcImage = System.Drawing.Image.FromFile(SrcFilename);
            }
            catch
            {
                Console.Write("Error: Could not open " + SrcFilename);
                return -1;
            }

            // With /Size the image is only measured, so other options such as /Resize have no
            // effect.
            if (SizeReturn)
            {
                Console.Write("{0}x{1}", SrcImage.Width, SrcImage.Height);
                return 0;
            }

            // Without /Resize the image is re-encoded at its current size.
            if (!Resize)
            {
                Width  = SrcImage.Width;
                Height = SrcImage.Height;
            }
            else if (AutoAspect)
            {
                // Each ratio is source size over requested size; for 576x768 to 100x75 this gives
                // 5.76 and 10.24. A zero request makes its ratio infinite, but that ratio is then
                // unused.
                double WidthProp  = SrcImage.Width/Width;
                double HeightProp = SrcImage.Height/Height;

                // Only the height was given, so the width is scaled by the same factor.
                if (Width==0)
                {
                    Width  = SrcImage.Width/HeightProp;
                }
                else if (Height==0)
                {
                    Height = SrcImage.Height/WidthProp;
                }
                else if (WidthProp>HeightProp)
                {
                    Height = SrcImage.Height/WidthProp;
                }
                else
                {
                    // In the example 10.24 is larger, so the height stays 75 and the width becomes
                    // 576/10.24 = 56.25.
                    Width  = SrcImage.Width/HeightProp;
                }
            }

            Bitmap DestImage;

            try
            {
                if (!ResizeReturn)
                {
                    Image.GetThumbnailImageAbort Callback=new Image.GetThumbnailImageAbort(ThumbnailCallback);
                    // The casts truncate, so 56.25 becomes 56.
                    DestImage=(Bitmap) SrcImage.GetThumbnailImage((int) Width, 
                                                                 (int) Height, 
                                                                  Callback, 
                                                                  IntPtr.Zero);
                } 
                else 
                {
                    DestImage=new Bitmap(SrcImage, (int) Width, (int) Height);
                }

                // The format is read while the source is still open, because it is disposed just
                // below.
                ImageFormat ImageType=SrcImage.RawFormat;
                // Image.FromFile keeps the file locked until the image is disposed. The source
                // must be released before the file is written so that saving over SourceFile succeeds.
                SrcImage.Dispose();
                // The image is encoded in memory first, so a failing encoder leaves the file untouched.
                System.IO.MemoryStream Out=new System.IO.MemoryStream();
                // Saving with the source's raw format keeps the file type, for example a JPEG
                // stays JPEG.
                DestImage.Save(Out, ImageType);
                System.IO.File.WriteAllBytes(DestFilename, Out.ToArray());
                Out.Close();
                DestImage.Dispose();
            }
            catch (Exception)
            {
                // Any failure while scaling, encoding or writing lands here.
                Console.Write("Error: Could not create destination image");
                return -1;
            }
            
            // The printed size is the truncated computed size, matching the bitmap that was
            // created.
            Console.Write("{0}x{1}", (int) Width, (int) Height);
            return 0;
        }
    }
}
