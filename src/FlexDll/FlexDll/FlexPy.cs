/*
 * Exposes a camera frame grabber to an outside caller through static methods that hand image bytes
 * to a registered callback as a pointer and a length. FlexPy holds a single ImageGrabber, which
 * opens the device on port 0, claims DMA access and prepares acquisition using the size, tap count
 * and bit depth that CameraInfo reads from camera registers over the grabber's UART. Frames come
 * out either one at a time, where getImage snaps, unpacks into a Bitmap and FlexPy encodes it as
 * BMP, or continuously, where the native grab loop calls grabberCallback, which forwards each raw
 * buffer. Init must run before every other FlexPy method except ReadAllBytes, since those
 * dereference the grabber without checking. The ImageGrabber state is held in static fields, so
 * all instances share one handle, one camera description and one callback.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using System.Drawing;
using System.Drawing.Imaging;

using System.Threading;

namespace FlexDll
{
    public static class ImageExtensions
    {
        /// <summary>
        /// Encodes the image in the given format into a memory stream and returns the written bytes
        /// as a new array that outlives the stream.
        /// </summary>
        public static Byte[] ToByteArray(this Image image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                return ms.ToArray();
            }
        }
    }
    
    /// <summary>
    /// Static facade; every call works on the one shared grabber and callback held in the fields
    /// below.
    /// </summary>
    public class FlexPy
    {


        /// <summary>
        /// Null until Init and set back to null by Close; Stop, GetImage, SetOnNewImage and
        /// GetBinImage dereference it without a check.
        /// </summary>
        static ImageGrabber grabber = null;

        /// <summary>
        /// Set by SetOnNewImage; while it is null GetImage returns -1 and StartStreaming does
        /// nothing.
        /// </summary>
        static cbFuncType callback = null;
        static bool _acquire = false;
        static Thread streamer = null;
        /// <summary>
        /// Starts unset; once set, the file streaming loop exits on its next pass.
        /// </summary>
        static ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled so the loop runs; resetting it parks the loop at WaitOne until it is
        /// set again.
        /// </summary>
        static ManualResetEvent _pauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Feeds the callback from two image files in turn instead of the camera, pausing and
        /// stopping through the two events.
        /// </summary>
        static void streamingThread()
        {
            int i = 0;
            while (true)
            {
                // The pause wait comes before the shutdown check, so a paused loop notices
                // shutdown only after it has been resumed.
                _pauseEvent.WaitOne(Timeout.Infinite);

                // A zero timeout polls the event without blocking.
                if (_shutdownEvent.WaitOne(0))
                    break;

                i++;
                // Odd counts pick the first file and even counts the second: i = 1, 2, 3 gives
                // first, second, first.
                string x = ((i & 1) != 0) ? "c:\\dev\\image1.bmp" : "c:\\dev\\image2.bmp";
                byte[] b = ReadAllBytes(x);
                // Pinning stops the garbage collector moving the array while the callback reads
                // through the raw pointer; the pin is released as soon as the callback returns, so
                // the callback must copy what it needs.
                GCHandle pinnedArray = GCHandle.Alloc(b, GCHandleType.Pinned);
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                callback(pointer, b.Length);
                pinnedArray.Free();

                // With a 63 ms pause plus the file read, frames arrive at fewer than 16 per
                // second.
                Thread.Sleep(63);

          

            }
        }
        /// <summary>
        /// Reads the whole file in 4096-byte chunks until Read returns 0; a 10000-byte file takes
        /// reads of 4096, 4096 and 1808 bytes. FileMode.Open throws if the file does not exist.
        /// </summary>
        public static byte[] ReadAllBytes(string fileName)
        {
            using (BinaryReader b = new BinaryReader(File.Open(fileName, FileMode.Open)))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    int read;
                    byte[] buffer = new byte[4096];
                    while ((read = b.Read(buffer, 0, buffer.Length)) != 0)
                        ms.Write(buffer, 0, read);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Creating the grabber opens the device, sets the UART rate and prepares acquisition; this
        /// returns 0 once that object exists.
        /// </summary>
        public static int Init()
        {
            grabber = new ImageGrabber();

            if (grabber == null)
                return -1;
          
            return 0;
        }

        /// <summary>
        /// Only drops the reference; DMA access is given back by the grabber's finalizer, whenever
        /// the garbage collector runs it.
        /// </summary>
        public static void Close()
        {
            grabber = null;
        }

        /// <summary>
        /// Ends continuous grabbing; the StopGrab result is not passed on.
        /// </summary>
        public static void Stop()
        {
            grabber.StopGrab();
        }

        /// <summary>
        /// Snaps one frame, encodes it as BMP, copies the bytes into unmanaged memory from
        /// AllocHGlobal and passes that pointer and length to the callback. The memory is freed
        /// right after the callback returns, so the receiver must copy the data during the call.
        /// Returns 0 when a callback is registered and -1 otherwise, in which case no frame is
        /// snapped.
        /// </summary>
        public static int GetImage()
        {
            if (callback != null)
            {
                Bitmap image = grabber.getImage();
                Byte[] imgbuf = image.ToByteArray(ImageFormat.Bmp);

                IntPtr unmanagedPointer = Marshal.AllocHGlobal(imgbuf.Length);
                Marshal.Copy(imgbuf, 0, unmanagedPointer, imgbuf.Length);

                callback(unmanagedPointer, imgbuf.Length);
                Marshal.FreeHGlobal(unmanagedPointer);

                return 0; // success
            }
            return -1;
        }


        /// <summary>
        /// Keeps the handler in FlexPy, for GetImage, and in the grabber, for streamed frames; the
        /// static fields also keep the delegate reachable. Init must run first.
        /// </summary>
        public static void SetOnNewImage(cbFuncType handler)
        {
            
            callback = handler;
            grabber.SetCallBack(callback);

                    
        }

        
        /// <summary>
        /// Starts native grabbing only when both the grabber and a callback exist, and otherwise
        /// returns silently; the StartGrab result is not passed on.
        /// </summary>
        public static void StartStreaming()
        {
            if (grabber != null)
            {
                if (callback != null)
                {
                    grabber.StartGrab();
                }
            }

        }

        /// <summary>
        /// Same snap and BMP encoding as GetImage, but returns the bytes to the caller instead of
        /// going through the callback.
        /// </summary>
        public static byte[] GetBinImage()
        {
            Bitmap image = grabber.getImage();
            return image.ToByteArray(ImageFormat.Bmp);
        }

    }


    /// <summary>
    /// Wraps one device handle on one port; because its fields are static, a second instance would
    /// overwrite the first one's handle and camera data.
    /// </summary>
    internal class ImageGrabber
    {


        /// <summary>
        /// Becomes true only after StartGrabEx succeeds and false only after StopGrabEx succeeds.
        /// </summary>
        static bool m_Grab;
        /// <summary>
        /// Every device call uses this port, cast to char for the UART functions.
        /// </summary>
        static byte port = 0;
        /// <summary>
        /// Handle returned by VCECLB_Init; StartGrab also passes it to the native side as the
        /// callback's user data.
        /// </summary>
        static IntPtr hVCECLB;

        /// <summary>
        /// Opens the device, sets the UART baud rate to 115200 and asks for DMA access; Prepare
        /// runs only when that request succeeds, and m_prepared records whether it worked.
        /// </summary>
        public ImageGrabber()
        {
            m_Grab = false;
            hVCECLB = VCLCLBApi.VCECLB_Init();
            VCLCLBApi.VCECLB_UART_SetBREx(hVCECLB, (char) port, 115200);

            VCECLB_Error ret = VCLCLBApi.VCECLB_GetDMAAccessEx(hVCECLB, port);

            if (ret == VCECLB_Error.VCECLB_Err_Success)
            {
                m_prepared = (Prepare() == VCECLB_Error.VCECLB_Err_Success);
            }
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the object, for example some time after
        /// FlexPy.Close drops its reference, and gives back the DMA access taken in the
        /// constructor.
        /// </summary>
        ~ImageGrabber()
        {
            m_prepared = false;

            VCLCLBApi.VCECLB_ReleaseDMAAccessEx(hVCECLB, port);
            GC.SuppressFinalize(this);

        }
        /// <summary>
        /// Fills pRawPixelInfo.cameraData from the camera's registers, replaces its tap layout with
        /// a predefined one and hands the result to VCECLB_PrepareEx. A count of 2 taps selects
        /// tapsMap[1]; every other count, 4 included, selects tapsMap[0]. Any register that fails
        /// to read leaves its field as it was, which on the first call is zero.
        /// </summary>
        VCECLB_Error  Prepare()
        {
            // grabbing width/height from camera

            CameraInfo.getData(hVCECLB, (char) port, ref pRawPixelInfo.cameraData);
         
            VCLCLBApi.VCECLB_GetPredefinedTapConfig(
                CameraInfo.tapsMap[(pRawPixelInfo.cameraData.TapConfig.taps == 2 ? 1 : 0)],
                out pRawPixelInfo.cameraData.TapConfig);

          

            return VCLCLBApi.VCECLB_PrepareEx(hVCECLB, port, ref pRawPixelInfo.cameraData);
        }

        /// <summary>
        /// Stores the handler in the static field that grabberCallback reads for every frame.
        /// </summary>
        public void SetCallBack(cbFuncType cb )
        {
            cbfunc = cb;
        }

        
        /// <summary>
        /// Kept in a static field so the delegate passed to StartGrabEx stays reachable and its
        /// native function pointer stays valid for as long as grabbing runs.
        /// </summary>
        static private GrabHandler _ref_callback = new GrabHandler(grabberCallback);
        static cbFuncType cbfunc = null;

        /// <summary>
        /// Filled by Prepare and read by getImage for the frame size and for unpacking.
        /// </summary>
        static VCECLB_RawPixelInfoEx pRawPixelInfo = new VCECLB_RawPixelInfoEx();
        static bool m_prepared = false;

        /// <summary>
        /// Called by the native grab loop for each frame. It forwards the raw, still packed buffer
        /// and its size, not a BMP as GetImage sends. Any exception from the handler is caught here
        /// so it never travels back into native code.
        /// </summary>
        static void grabberCallback(IntPtr lpUserData, ref VCECLB_FrameInfoEx frameInfo)
            {
                if (cbfunc != null)
                {
                    try
                    {
                        cbfunc(frameInfo.lpRawBuffer, (int)frameInfo.bufferSize);
                    }
                    catch(System.Exception)
                    {
                    }

                }
            
            }

        /// <summary>
        /// Queue mode 0 is passed together with the handle as user data; m_Grab changes only on
        /// success.
        /// </summary>
        public VCECLB_Error StartGrab()
        {
            VCECLB_Error ret = VCLCLBApi.VCECLB_StartGrabEx(hVCECLB, port, 0, _ref_callback, hVCECLB);

            if (ret == VCECLB_Error.VCECLB_Err_Success)
                m_Grab = true;
            return ret;

        }

        public VCECLB_Error StopGrab()
        {
            VCECLB_Error ret = VCLCLBApi.VCECLB_StopGrabEx(hVCECLB, port);
            if (ret == VCECLB_Error.VCECLB_Err_Success)
                if (m_Grab) m_Grab = false;

            return ret;
        }
        

       
       
           
        /// <summary>
        /// Captures one frame in two phases. A snap with no buffer only reports the aligned frame
        /// size, and a second snap fills a VirtualAlloc buffer of that size. An unpack with no
        /// output pointer then reports the output bit depth, which sets the Bitmap format, and a
        /// last unpack writes pixels straight into the locked bitmap. Returns the bitmap only if
        /// that last unpack succeeded, otherwise null.
        /// </summary>
        public Bitmap getImage()
        {
            // The lock rectangle covers the whole frame as described by the camera data.
            Rectangle rc = new Rectangle(0, 0, (int)pRawPixelInfo.cameraData.Width, (int)pRawPixelInfo.cameraData.Height);

            UIntPtr dwAlignedFrameSize;


            // A null buffer of size 0 is used only to get dwAlignedFrameSize back.
            VCECLB_Error ret = VCLCLBApi.VCECLB_SnapEx(hVCECLB, port, IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, out dwAlignedFrameSize);

            // Committed read-write memory; VirtualFree releases it with RELEASE, which needs a
            // size of zero.
            IntPtr image_raw = VCLCLBApi.VirtualAlloc(IntPtr.Zero, dwAlignedFrameSize, 
                VCLCLBApi.AllocationType.COMMIT, VCLCLBApi.MemoryProtection.READWRITE);

            // snap image
            ret = VCLCLBApi.VCECLB_SnapEx(hVCECLB, port, image_raw, dwAlignedFrameSize.ToUInt32(), IntPtr.Zero, 0, IntPtr.Zero, out dwAlignedFrameSize);
            uint ubits;

            // check parameters
            IntPtr ppixels = IntPtr.Zero;
            IntPtr pStride = IntPtr.Zero;

            // With a null pixel pointer this call serves only to fill ubits.
            ret = VCLCLBApi.VCECLB_UnpackRawPixelsEx(ref pRawPixelInfo, image_raw, ppixels, ref pStride, 
                VCECLB_Output_Format.VCECLB_EX_FMT_8BIT , out ubits);
            

            // Format chosen from ubits: 8 gives 8bpp indexed; 10 or 12 (any value under 24 except
            // 8) gives 16bpp grayscale with normalized output; 24 gives 24bpp RGB; anything above
            // 24 keeps this 48bpp default.
            PixelFormat format = PixelFormat.Format48bppRgb;
            VCECLB_Output_Format VCFormat = VCECLB_Output_Format.VCECLB_EX_FMT_8BIT;

            if (ubits == 8) 
            { 
                format =  PixelFormat.Format8bppIndexed; 
                VCFormat = VCECLB_Output_Format.VCECLB_EX_FMT_8BIT;
            }
            else if (ubits < 24)
            {
                format = PixelFormat.Format16bppGrayScale;
                VCFormat = VCECLB_Output_Format.VCECLB_EX_FMT_16BIT_NORMALIZE;
           }
            else if (ubits == 24)
            {
                format = PixelFormat.Format24bppRgb;
                VCFormat = VCECLB_Output_Format.VCECLB_EX_FMT_8BIT;
            }

            Bitmap pBitmap = new Bitmap((int)pRawPixelInfo.cameraData.Width, 
                (int)pRawPixelInfo.cameraData.Height, format);

            // Fills the indexed palette with grays, where entry i is (i, i, i). The Palette getter
            // returns a copy, so the edited copy has to be assigned back.
            if (ubits == 8)
            {
                ColorPalette colors = pBitmap.Palette;
                for (int i = 0; i < colors.Entries.Length; i++)
                {
                    colors.Entries[i] = Color.FromArgb(i, i, i);
                }
                pBitmap.Palette = colors;
            }

            // Locks the pixel memory so the native unpacker can write into it directly at Scan0.
            BitmapData bitmapData = pBitmap.LockBits(rc, ImageLockMode.ReadWrite, pBitmap.PixelFormat);
            // Passing the bitmap's own stride makes the unpacker start each row where GDI+ expects
            // it, padding included.
            IntPtr pStride1 = new IntPtr(bitmapData.Stride);

            // The output format is the 8-bit flag combined by bitwise OR with the format chosen
            // above.
            ret = VCLCLBApi.VCECLB_UnpackRawPixelsEx(ref pRawPixelInfo, image_raw, 
                bitmapData.Scan0, 
                ref pStride1, VCECLB_Output_Format.VCECLB_EX_FMT_8BIT | VCFormat, out ubits);

            // The raw buffer is needed only for unpacking, so it is released before the bitmap is
            // unlocked.
            VCLCLBApi.VirtualFree(image_raw, UIntPtr.Zero, VCLCLBApi.FreeType.RELEASE);


            pBitmap.UnlockBits(bitmapData);
            
            return (ret == VCECLB_Error.VCECLB_Err_Success)?pBitmap:null; 


        }
    

    }

    /// <summary>
    /// Platform invoke declarations for the VCECLB.dll frame grabber library, covering device
    /// setup, grabbing, UART access and pixel unpacking, plus kernel32 VirtualAlloc and VirtualFree
    /// for frame buffers.
    /// </summary>
    public sealed class VCLCLBApi
    {

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_Init")]
        public static extern IntPtr VCECLB_Init();

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_InitByHandle")]
        public static extern IntPtr VCECLB_InitByHandle(IntPtr pDeviceData, int bSkipCheck);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_Done")]
        public static extern VCECLB_Error VCECLB_Done(IntPtr hVCECLB);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetDeviceTypeEx")]
        public static extern VCECLB_DeviceType VCECLB_GetDeviceTypeEx([In] IntPtr pDeviceData);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetDeviceType2Ex")]
        public static extern VCECLB_DeviceType VCECLB_GetDeviceType2Ex(IntPtr hVCECLB);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_LearnFrameSizeEx")]
        public static extern VCECLB_Error VCECLB_LearnFrameSizeEx(IntPtr hVCECLB, byte port, IntPtr pPixels, IntPtr pLines);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetCameraStatusEx")]
        public static extern VCECLB_Error VCECLB_GetCameraStatusEx(IntPtr hVCECLB, byte port, IntPtr pCameraOnline);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SetBufferCountEx")]
        public static extern VCECLB_Error VCECLB_SetBufferCountEx(IntPtr hVCECLB, byte port, ulong bufferCount);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_PrepareEx")]
        public static extern VCECLB_Error VCECLB_PrepareEx(IntPtr hVCECLB, byte port, ref VCECLB_CameraDataEx pCameraData);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_IsTapConfigPredefined")]
        public static extern VCECLB_TapConfigPredefined VCECLB_IsTapConfigPredefined(VCECLB_TapConfig config);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetPredefinedTapConfig")]
        public static extern void VCECLB_GetPredefinedTapConfig(VCECLB_TapConfigPredefined predef, out VCECLB_TapConfig config);

        /// <summary>
        /// The delegate is marshaled as a function pointer, which stays valid only while the
        /// managed delegate is alive.
        /// </summary>
        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_StartGrabEx")]
        public static extern VCECLB_Error VCECLB_StartGrabEx(IntPtr hVCECLB, byte port, int queueMode, GrabHandler in_callback, IntPtr lpUserData);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_StopGrabEx")]
        public static extern VCECLB_Error VCECLB_StopGrabEx(IntPtr hVCECLB, byte port);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetFromGrabQueue")]
        public static extern VCECLB_Error VCECLB_GetFromGrabQueue(IntPtr hVCECLB, byte port, ulong TimeOut, IntPtr pBuf, IntPtr pdwBufferSize, IntPtr pQueueLen);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetGrabStatEx")]
        public static extern VCECLB_Error VCECLB_GetGrabStatEx(IntPtr hVCECLB, byte port, out VCECLB_GrabStatEx pGrabStat);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SetDMATimeoutEx")]
        public static extern VCECLB_Error VCECLB_SetDMATimeoutEx(IntPtr hVCECLB, byte port, ulong timeout);

        /// <summary>
        /// The last argument returns the aligned frame size, which getImage reads with a null
        /// buffer before it allocates.
        /// </summary>
        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SnapEx")]
        public static extern VCECLB_Error VCECLB_SnapEx(IntPtr hVCECLB, byte port, IntPtr lpBuffer, UInt32 dwBufferSize, IntPtr lpTSBuf, UInt32 dwTSBufSize,
            IntPtr pdwSnappedFrames, out UIntPtr pdwAlignedFrameSize);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_ResetGrabberEx")]
        public static extern VCECLB_Error VCECLB_ResetGrabberEx(IntPtr hVCECLB, byte port);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetCCStateEx")]
        public static extern VCECLB_Error VCECLB_GetCCStateEx(IntPtr hVCECLB, byte port, out VCECLB_CCStrobesEx pCCStrobes);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SetCCStateEx")]
        public static extern VCECLB_Error VCECLB_SetCCStateEx(IntPtr hVCECLB, byte port, VCECLB_CCStrobesEx pCCStrobes);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetCCPulseGeneratorEx")]
        public static extern VCECLB_Error VCECLB_GetCCPulseGeneratorEx(IntPtr hVCECLB, byte port, out VCECLB_PulseGeneratorEx pPulseGenerator);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SetCCPulseGeneratorEx")]
        public static extern VCECLB_Error VCECLB_SetCCPulseGeneratorEx(IntPtr hVCECLB, byte port, VCECLB_PulseGeneratorEx pPulseGenerator);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_CardLastError")]
        public static extern VCECLB_Error VCECLB_CardLastError();

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SystemLastError")]
        public static extern ulong VCECLB_SystemLastError();

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_DriverLastError")]
        public static extern ulong VCECLB_DriverLastError();

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetVersions")]
        public static extern VCECLB_Error VCECLB_GetVersions(IntPtr hVCECLB,
                                                IntPtr pdwLibVerHi, IntPtr pdwLibVerLo,
                                                IntPtr pdwDrvVerHi, IntPtr pdwDrvVerLo,
                                                IntPtr pdwFirmVer);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetFPGAImageIDEx")]
        public static extern VCECLB_Error VCECLB_GetFPGAImageIDEx(IntPtr hVCECLB, IntPtr pdwImageID);

        /***** enumeration methods *****/

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_EnumInit")]
        public static extern IntPtr VCECLB_EnumInit();

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_EnumClose")]
        public static extern VCECLB_Error VCECLB_EnumClose(IntPtr hDevEnum);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_EnumNext")]
        public static extern VCECLB_Error VCECLB_EnumNext(IntPtr hDevEnum, ref VCECLB_EnumData pEnumData);

        /***** DMA API *****/

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_GetDMAAccessEx")]
        public static extern VCECLB_Error VCECLB_GetDMAAccessEx(IntPtr hVCECLB, byte port);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_ReleaseDMAAccessEx")]
        public static extern VCECLB_Error VCECLB_ReleaseDMAAccessEx(IntPtr hVCECLB, byte port);

        /***** UART APIs *****/

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_InitEx")]
        public static extern VCECLB_Error VCECLB_UART_InitEx(IntPtr hVCECLB, char port);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_DoneEx")]
        public static extern VCECLB_Error VCECLB_UART_DoneEx(IntPtr hVCECLB, char port);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_SetBREx")]
        public static extern VCECLB_Error VCECLB_UART_SetBREx(IntPtr hVCECLB, char port, uint baudRate);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_GetBREx")]
        public static extern VCECLB_Error VCECLB_UART_GetBREx(IntPtr hVCECLB, char port, out uint baudRate);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_SetTimeoutsEx")]
        public static extern VCECLB_Error VCECLB_UART_SetTimeoutsEx(IntPtr hVCECLB, char port, IntPtr lpCommTimeouts);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_GetTimeoutsEx")]
        public static extern VCECLB_Error VCECLB_UART_GetTimeoutsEx(IntPtr hVCECLB, char port, IntPtr lpCommTimeouts);

        /// <summary>
        /// bufferSize goes in as the number of bytes to send and is passed by reference.
        /// </summary>
        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_WriteEx")]
        public static extern VCECLB_Error VCECLB_UART_WriteEx(IntPtr hVCECLB, char port, [In] byte[] buffer, [In, Out] ref UInt32 bufferSize, UInt32 serialTimeout);


        /// <summary>
        /// bufferSize goes in as the capacity of buffer and comes back as the number of bytes read.
        /// </summary>
        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_ReadEx")]
        public static extern VCECLB_Error VCECLB_UART_ReadEx(IntPtr hVCECLB, char port, [In, Out] byte[] buffer, [In, Out] ref UInt32 bufferSize, UInt32 serialTimeout);


        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_GetNumBytesAvailEx")]
        public static extern VCECLB_Error VCECLB_UART_GetNumBytesAvailEx(IntPtr hVCECLB, char port, IntPtr numBytes);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_FlushEx")]
        public static extern VCECLB_Error VCECLB_UART_FlushEx(IntPtr hVCECLB, char port);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_CreateSerialPortEx")]
        public static extern VCECLB_Error VCECLB_UART_CreateSerialPortEx(IntPtr hVCECLB, char port, ulong dwPortNumber);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UART_DeleteSerialPortEx")]
        public static extern VCECLB_Error VCECLB_UART_DeleteSerialPortEx(IntPtr hVCECLB, char port);

        /***** convenience routines for file operations and image processing *****/

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_UnpackRawPixelsEx")]
        public static extern VCECLB_Error
            VCECLB_UnpackRawPixelsEx(ref VCECLB_RawPixelInfoEx pPixelInfo, IntPtr pRawPixelsC, IntPtr pPixels, ref IntPtr pStrideSize, VCECLB_Output_Format OutputFormat, out uint pOutputBitDepth);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SaveRawToBMPFile")]
        public static extern VCECLB_Error
            VCECLB_SaveRawToBMPFile(VCECLB_RawPixelInfoEx pPixelInfo, IntPtr pRawPixelsC, IntPtr lpszFileName);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SaveRawToJPGFile")]
        public static extern VCECLB_Error
            VCECLB_SaveRawToJPGFile(VCECLB_RawPixelInfoEx pPixelInfo, IntPtr pRawPixelsC, IntPtr lpszFileName, byte nQuality);

        [DllImport("VCECLB.dll", CharSet = CharSet.Auto, EntryPoint = "VCECLB_SaveRawToTIFFFile")]
        public static extern VCECLB_Error
            VCECLB_SaveRawToTIFFFile(VCECLB_RawPixelInfoEx pPixelInfo, IntPtr pRawPixelsC, IntPtr lpszFileName, VCECLB_Output_Format OutputFormat);

        /// <summary>
        /// Flag values for VirtualAlloc's allocation type, as defined by the Win32 API.
        /// </summary>
        [Flags]
        public enum AllocationType : uint
        {
            COMMIT = 0x1000,
            RESERVE = 0x2000,
            RESET = 0x80000,
            LARGE_PAGES = 0x20000000,
            PHYSICAL = 0x400000,
            TOP_DOWN = 0x100000,
            WRITE_WATCH = 0x200000
        }

        /// <summary>
        /// Page protection constants for VirtualAlloc, as defined by the Win32 API.
        /// </summary>
        [Flags]
        public enum MemoryProtection : uint
        {
            EXECUTE = 0x10,
            EXECUTE_READ = 0x20,
            EXECUTE_READWRITE = 0x40,
            EXECUTE_WRITECOPY = 0x80,
            NOACCESS = 0x01,
            READONLY = 0x02,
            READWRITE = 0x04,
            WRITECOPY = 0x08,
            GUARD_Modifierflag = 0x100,
            NOCACHE_Modifierflag = 0x200,
            WRITECOMBINE_Modifierflag = 0x400
        }

        [Flags]
        public enum FreeType : uint
        {
            DECOMMIT = 0x4000,
            RELEASE = 0x8000,
        }
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the cause after a failed call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, AllocationType flAllocationType, MemoryProtection flProtect);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool VirtualFree(IntPtr lpAddress, UIntPtr dwSize, FreeType flFreeType);
    }

    /// <summary>
    /// Reads camera registers over the grabber's UART using 3-byte commands and 5-byte replies.
    /// </summary>
    class CameraInfo
    {
        /// <summary>
        /// A reply counts as valid only when its first byte equals this value.
        /// </summary>
        const char BOBCAT_RESP_OK = (char)6;
        /// <summary>
        /// Sends the first three bytes of cmd, so every command array needs at least three, then
        /// reads up to five reply bytes. It returns the reply only when exactly five bytes came
        /// back and the first byte is the OK value, and null otherwise.
        /// </summary>
        private static Byte[] ReadRegister(IntPtr hVCECLB, char port, byte[] cmd)
        {


            int ret = 0;

            uint dwFill = 3;


            VCECLB_Error hr = VCLCLBApi.VCECLB_UART_WriteEx(hVCECLB, port, cmd, ref dwFill,  0);

            int iSleep = 0;


            if (ret >= 0) // send ok
            {
                // A zero sleep only gives up the rest of the current time slice.
                Thread.Sleep(iSleep);
                // read answer; should be 5 bytes - ACK, MSB, LSB, ZERO and check...

                Byte[] buf = new Byte[5];
                uint dwLen = 5;
                // dwLen goes in as 5 and comes back as the count actually read, which the check
                // below compares with 5.
                hr = VCLCLBApi.VCECLB_UART_ReadEx(hVCECLB, port, buf, ref dwLen, 0);
                if ((ret >= 0) && (dwLen == 5))
                {
                    if (buf[0] != BOBCAT_RESP_OK)
                        return null;


                    return buf;

                }
                return null;

            }

            return null;
        }

        /// <summary>
        /// Opens the UART, runs three register reads and closes the UART again. Each read sets its
        /// fields only when its reply is valid. The method returns the UART_DoneEx result, so a
        /// failed register read shows up only as fields left unchanged.
        /// </summary>
        static public VCECLB_Error getData(IntPtr hVCECLB, char port, ref VCECLB_CameraDataEx cameraData)
        {
            VCECLB_Error hr;

            hr = VCLCLBApi.VCECLB_UART_InitEx(hVCECLB, port); 
            if (hr != VCECLB_Error.VCECLB_Err_Success)
                return hr;
            
            // reading camera size
            Byte[] ReadImageSize = {(byte)'R', 96, 0xb0 };
          
          // Prepare data structures
          
            byte[] ReadTap = { (byte)'R', 1, 8 }; // Tap count
            byte[] ReadDepth = { (byte)'R', 1, 0 }; // bits per pixel

            
          Byte[] buf;

          if ((buf = ReadRegister(hVCECLB, port, ReadImageSize)) != null)
          {
              // Each dimension is a big-endian byte pair: bytes 0x04 and 0x00 give 4 × 256 + 0 =
              // 1024. Height comes from reply bytes 1–2 and Width from bytes 3–4.
              cameraData.Height = (uint)(buf[1]*256 + buf[2]);
              cameraData.Width = (uint)(buf[3]*256 + buf[4]);
              
          }

          if ((buf = ReadRegister(hVCECLB, port, ReadTap)) != null)
          {
              // A reply byte of 0, 1 or 2 means 1, 2 or 4 taps; any other value leaves taps
              // unchanged.
              if (buf[4] == 0)
                  cameraData.TapConfig.taps = 1;
              else if (buf[4] == 1)
                  cameraData.TapConfig.taps = 2;
              else if (buf[4] == 2)
                  cameraData.TapConfig.taps = 4;
          }

          if ((buf = ReadRegister(hVCECLB, port, ReadDepth)) != null)
          {
              // A reply byte of 0, 1 or 2 means 8, 10 or 12 bits; any other value leaves BitDepth
              // unchanged.
              if (buf[4] == 0) cameraData.BitDepth = 8;
              else if (buf[4] == 1) cameraData.BitDepth = 10;
              else if (buf[4] == 2) cameraData.BitDepth = 12;
          }
    
          
            hr =  VCLCLBApi.VCECLB_UART_DoneEx(hVCECLB, port);
            
            return hr;
        }

        /// <summary>
        /// Prepare indexes this table only at 0 and 1.
        /// </summary>
        static public VCECLB_TapConfigPredefined[] tapsMap = {
VCECLB_TapConfigPredefined.VCECLB_TapConfig_1TapLR,
            VCECLB_TapConfigPredefined.VCECLB_TapConfig_2TapInterLR,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_2TapInterRL,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_2TapSepLR,
            VCECLB_TapConfigPredefined.VCECLB_TapConfig_2TapSepRL,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_2TapSepConv,
            VCECLB_TapConfigPredefined.VCECLB_TapConfig_2TapSepDiv,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_3TapSepLR,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_4TapSepLR,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_4TapSepRL,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_4Tap2SegLR,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_4Tap2SegConv,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_4TapQuadConv,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_4TapInterLR,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_4TapInterRL,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_8TapInterLR,
VCECLB_TapConfigPredefined.VCECLB_TapConfig_10TapInterLR };
    }

    public enum VCECLB_Channel_Direction
    {
        TCCD_TOP_DOWN,
        TCCD_BOTTOM_UP
    };

    /// <summary>
    /// Filled by VCECLB_EnumNext. SlotName converts the ANSI pointer on every access and returns
    /// null when the pointer is zero.
    /// </summary>
    public struct VCECLB_EnumData
    {
        public uint cbSize;
        public uint dwSlot;
        public IntPtr pDeviceData;
        private IntPtr pSlotName;

        public string SlotName { get { return Marshal.PtrToStringAnsi(pSlotName); } }
    };

    /// <summary>
    /// Signature of the native per-frame callback; frameInfo supplies lpRawBuffer and bufferSize to
    /// grabberCallback.
    /// </summary>
    public delegate void GrabHandler(IntPtr lpUserData, ref VCECLB_FrameInfoEx frameInfo);

    /// <summary>
    /// Marshaled as a four-character string stored inline in the structure.
    /// </summary>
    public struct VCECLB_CCStrobesEx
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        string cc;

    }

    /// <summary>
    /// Default sequential layout, so the field order and types must stay as they are for
    /// VCECLB_PrepareEx to read them correctly.
    /// </summary>
    public struct VCECLB_CameraDataEx
    {
        // camera window configuration
        public UInt32 WidthPreValid;                 // number of pixels to DVAL after LVAL
        public UInt32 Width;                    // number of pixels
        public UInt32 WidthPostValid;                // number of pixels to LVAL after DVAL
        public UInt32 HeightPreValid;                // number of pixels to FVAL after LVAL
        public UInt32 Height;                   // number of lines
        public UInt32 HeightPostValid;                // number of pixels to LVAL after FVAL
        public UInt32 BitDepth;                 // number of bits per pixel
        public UInt32 Packed;                   // Packed = 0, MSB = 1, LSB = 2
        public VCECLB_TapConfig TapConfig;           // connector configuration
        public UInt32 SwapTaps;                 // swapHigh and Low port taps on the frame grabber
        public UInt32 IgnoreDVAL;               // ignore DVAL for windowing if available
        public UInt32 InvertDVAL;               // Invert DVAL if available
        public UInt32 InvertLVAL;               // Invert LVAL if available
        public UInt32 InvertFVAL;               // Invert FVAL if available
        public UInt32 LineScan;                 // Use 1 line

    }

}
