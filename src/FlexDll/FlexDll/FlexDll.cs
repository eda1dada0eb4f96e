using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace FlexDll
{
    #region Enumerations
    public enum VCECLB_DeviceType
    {
        VCECLB_DT_FrameLink = 0,
        VCECLB_DT_FrameLink_EX = 1,
        //
        // Summary:
        //     unknown device type
        VCECLB_DT_Unknown = -1
    }

    /// <summary>
    /// Codes 15 to 253 have no name. Casting such a native code still succeeds and gives an unnamed
    /// value, so a switch over this type needs a default branch.
    /// </summary>
    public enum VCECLB_Error
    {
        //
        // Summary:
        //     No error occured. The operation was successful.
        VCECLB_Err_Success = 0,
        //
        // Summary:
        //     A communication driver was not found.
        VCECLB_Err_noDriver = 1,
        //
        // Summary:
        //     A device was not found.
        VCECLB_Err_noDevicePresent = 2,
        //
        // Summary:
        //     The library was not initialized.
        VCECLB_Err_notInitialized = 3,
        //
        // Summary:
        //     System memory low or out of memory condition
        VCECLB_Err_noMemory = 4,
        //
        // Summary:
        //     A bad argumetn was passed to a function.
        VCECLB_Err_badArgument = 5,
        //
        // Summary:
        //     Indicates a buffer was not prepared.
        VCECLB_Err_notPrepared = 6,
        //
        // Summary:
        //     Indicates no frame has been grabbed into the buffer.
        VCECLB_Err_notGrabbed = 7,
        //
        // Summary:
        //     The operation could not be executed because of a buffer
        //     in use.
        VCECLB_Err_bufferBusy = 8,
        //
        // Summary:
        //     The frame grabber lost contact with the host computer.
        VCECLB_Err_lostContact = 9,
        //
        // Summary:
        //     The camera is not connected to the assigned camera.
        VCECLB_Err_cameraNotConnected = 10,
        //
        // Summary:
        //     Serial communication with camera timed out
        VCECLB_Err_UART_Timeout = 11,
        //
        // Summary:
        //     Serial communication with camera encountered error
        VCECLB_Err_UART_Error = 12,
        //
        // Summary:
        //     Device is currently busy
        VCECLB_Err_DeviceBusy = 13,
        //
        // Summary:
        //     Issued no more data past memory range
        VCECLB_Err_NoMoreItems = 14,
        //
        // Summary:
        //     The function is not supported by the device.
        VCECLB_Err_notSupported = 254,
        //
        // Summary:
        //     An unknown error has occured.
        VCECLB_Err_UnknownError = 255
    }

    /// <summary>
    /// Several members share the value 0, so 8-bit, 3-channel and top-down are the defaults, and
    /// HasFlag on any of them is always true. Only the set bits carry meaning.
    /// </summary>
    [Flags]
    public enum VCECLB_Output_Format
    {
        VCECLB_EX_FMT_8BIT = 0,
        VCECLB_EX_FMT_16BIT = 1,
        /// <summary>
        /// This value contains bit 1, so HasFlag(VCECLB_EX_FMT_16BIT) is also true for the
        /// normalized format, and it must be tested first. Example: normalized, 4-channel,
        /// bottom-up is 3 | 4 | 8 = 15.
        /// </summary>
        VCECLB_EX_FMT_16BIT_NORMALIZE = 1 | 2,
        VCECLB_EX_FMT_3Channel = 0,
        VCECLB_EX_FMT_4Channel = 4,
        VCECLB_EX_FMT_TopDown = 0,
        VCECLB_EX_FMT_BottomUp = 8
    }

    public enum VCECLB_EX_CC_State
    {
        VCECLB_EX_CC_LOW = 0,
        VCECLB_EX_CC_HIGH = 1,
        VCECLB_EX_CC_MASTER_PULSE = 2,
        VCECLB_EX_CC_MASTER_INVPULSE = 3,
        VCECLB_EX_CC_SLAVE_PULSE = 4,
        VCECLB_EX_CC_SLAVE_INVPULSE = 5,
        VCECLB_EX_CC_OC_MASTER_PULSE = 6,
        VCECLB_EX_CC_OC_MASTER_INVPULSE = 7,
        VCECLB_EX_CC_OC_SLAVE_PULSE = 8,
        VCECLB_EX_CC_OC_SLAVE_INVPULSE = 9
    }

    public enum VCECLB_Format_Of_Taps_Output
    {
        TCTO_SEGMENTED,
        TCTO_ALTERNATE,
        TCTO_INTERLEAVED
    }

    public enum VCECLB_Format_Of_Channels_Output
    {
        TCCP_SEGMENTED,
        TCCP_INTERLEAVED,
    }

    public enum VCECLB_Order_Of_Channel
    {
        TCCR_NORMAL,
        TCCR_REVERSE
    }

    public enum VCECLB_Tap_Direction
    {
        TCTD_LEFT_RIGHT,
        TCTD_RIGHT_LEFT
    }

    public enum VCECLB_TapConfigPredefined
    {
        VCECLB_TapConfig_Custom = 0,
        VCECLB_TapConfig_1TapLR = 1,
        VCECLB_TapConfig_1TapRL = 2,
        VCECLB_TapConfig_2TapInterLR = 3,
        VCECLB_TapConfig_2TapInterRL = 4,
        VCECLB_TapConfig_2TapSepLR = 5,
        VCECLB_TapConfig_2TapSepRL = 6,
        VCECLB_TapConfig_2TapSepConv = 7,
        VCECLB_TapConfig_2TapSepDiv = 8,
        VCECLB_TapConfig_3TapSepLR = 9,
        VCECLB_TapConfig_4TapSepLR = 10,
        VCECLB_TapConfig_4TapSepRL = 11,
        VCECLB_TapConfig_4Tap2SegLR = 12,
        VCECLB_TapConfig_4Tap2SegConv = 13,
        VCECLB_TapConfig_4TapQuadConv = 14,
        VCECLB_TapConfig_4TapInterLR = 15,
        VCECLB_TapConfig_4TapInterRL = 16,
        VCECLB_TapConfig_8TapInterLR = 17,
        VCECLB_TapConfig_10TapInterLR = 18
    }

    /// <summary>
    /// The codes are not contiguous. A raw UInt32 dma_status that matches none of them still casts
    /// to this type without error.
    /// </summary>
    public enum VCECLB_DMA_Status_Codes
    {
        VCECLB_DMA_STATUS_OK = 0,
        VCECLB_DMA_STATUS_FRAME_DROP = 1,
        VCECLB_DMA_STATUS_FIFO_OVERRUN = 2,
        VCECLB_DMA_STATUS_ABORTED = 16,
        VCECLB_DMA_STATUS_DICONNECTED = 32
    }
    #endregion

    #region Structures
    /// <summary>
    /// These structs use C#'s default sequential layout, so field order and types fix the native
    /// layout. Reordering or retyping a field shifts every later offset.
    /// </summary>
    public struct VCECLB_FrameInfoEx
    {
        /// <summary>
        /// Observed frame number (if using driver) or Raw video padding for display surface (if using library)
        /// </summary>
        public UInt32 number;
        /// <summary>
        /// Observed timestamp based on NS_PER_TICK in microseconds, counter can be reset if using driver version
        /// </summary>
        public UInt32 timestamp;
        public IntPtr lpRawBuffer;
        public UInt32 bufferSize;
        /// <summary>
        /// Forwarded dma status as viewed on API interface wide verification
        /// </summary>
        public UInt32 dma_status;
    }

    public struct VCECLB_PulseGeneratorEx
    {
        public Byte PulseLimited;
        public UInt16 PulseCount;
        public UInt16 PulseGranularity;
        public UInt16 MasterWidth;
        public UInt16 MasterPeriod;
        public UInt16 SlaveWidth;
        public UInt16 SlaveDelay;
    }

    public struct VCECLB_RawPixelInfoEx
    {
        public IntPtr _unused0;
        /// <summary>
        /// This struct is embedded by value, so its size moves the offsets of every field after it.
        /// </summary>
        public VCECLB_CameraDataEx cameraData;
        public byte BayerPattern;
        public byte BayerStart;
        public sbyte RedOffset;
        public sbyte GreenOffset;
        public sbyte BlueOffset;
        public double RedGain;
        public double GreenGain;
        public double BlueGain;
        public IntPtr LookupTableLevels;
        public IntPtr LookupTableValues;
    }

    public struct VCECLB_TapConfig
    {
        public byte channels;
        public byte channelOrder;
        public byte channelOutput;
        /// <summary>
        /// The string is marshalled as an inline buffer of 2 characters that includes the
        /// terminator. It holds at most one visible character, and longer strings are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
        public string channelDirection;

        public byte taps;
        public byte tapOutput;
        /// <summary>
        /// The same inline buffer rule applies with 4 characters, so it holds at most three visible
        /// characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string tapDirection;
    }

    public struct VCECLB_GrabStatEx
    {
        public uint FrameRate;
        public uint ClockRate;
        public uint Horiz;
        public uint Vert;
        public uint GrabRate;
        public uint GrabCount;
        public uint DropCount;
        public uint OverrunCount;
    }
    #endregion

    #region Delegates
    /// <summary>
    /// Callback delegate invoked by the framgrabber when a new frame arrives.
    /// </summary>
    /// <param name="data">A pointer to the new frame.</param>
    /// <param name="size">The size of the frame in bytes.</param>
    public delegate void cbFuncType(IntPtr data, int size);
    #endregion
}
