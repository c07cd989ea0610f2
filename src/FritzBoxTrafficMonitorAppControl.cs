/*
 * Polls a router's UPnP WANCommonInterfaceConfig service over HTTP/SOAP and turns the replies into
 * a two-band scrolling traffic graph inside a Windows Forms UserControl. Start resolves the
 * service control URL, maps a named shared-memory block and reads the link's maximum rates
 * asynchronously. Its callback then enables a System.Timers.Timer, and each tick fetches a rate
 * sample on a thread-pool thread. Every sample reaches AddPoint, which moves to the UI thread,
 * appends to the fixed-length history lists, publishes nine longs to shared memory and
 * invalidates, so OnPaint redraws from those lists. Stop and Terminate end polling and release the
 * mapping, while the public setters change colours, icons, limits and layout.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Timers;
using System.Net;
using System.Xml;
using System.Runtime.InteropServices;

namespace FBTrafficMonitorLib
{
    /// <summary>
    /// Most public setters re-run themselves on the UI thread through Invoke, and AddPoint does the
    /// same, so the history lists change only on the UI thread, where OnPaint reads them. The two
    /// network callbacks run on thread-pool threads and write status, totals, maxima and the timer
    /// state directly.
    /// </summary>
    public class FritzBoxTrafficMonitorAppControl : UserControl, IDisposable
    {
        #region DLL import
        /// <summary>
        /// Win32 page-protection and section flags for CreateFileMapping; Start passes
        /// PageReadWrite.
        /// </summary>
        [Flags]
        private enum FileMapProtection : uint
        {
            PageReadonly = 0x02,
            PageReadWrite = 0x04,
            PageWriteCopy = 0x08,
            PageExecuteRead = 0x20,
            PageExecuteReadWrite = 0x40,
            SectionCommit = 0x8000000,
            SectionImage = 0x1000000,
            SectionNoCache = 0x10000000,
            SectionReserve = 0x4000000,
        }
        /// <summary>
        /// Win32 view-access flags; FileMapReadWrite combines the write and read bits (0x0002 |
        /// 0x0004 = 0x0006) and is what Start requests for the view.
        /// </summary>
        [Flags]
        public enum FileMapAccess : uint
        {
            FileMapCopy = 0x0001,
            FileMapWrite = 0x0002,
            FileMapRead = 0x0004,
            FileMapReadWrite = FileMapWrite | FileMapRead,
            FileMapAllAccess = 0x001f,
            FileMapExecute = 0x0020,
        }

        /// <summary>
        /// With INVALID_HANDLE_VALUE as hFile the mapping is backed by the system paging file
        /// instead of a disk file, and the name lets another process open the same block.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileMapping", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, FileMapProtection flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, [MarshalAs(UnmanagedType.LPWStr)]string lpName);

        [DllImport("kernel32.dll", EntryPoint = "OpenFileMapping", SetLastError = true)]
        static extern IntPtr OpenFileMapping(FileMapAccess dwDesiredAccess, Int32 bInheritHandle, [MarshalAs(UnmanagedType.LPWStr)]string lpName);

        /// <summary>
        /// Returns the base address of the mapped view, or zero on failure, which is why AddPoint
        /// and Stop test m_pshBuffer against zero.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
        static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, FileMapAccess dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile", SetLastError = true)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Copies count bytes from the marshalled long array to dest; AddPoint passes m_ishFileSize
        /// so the whole nine-element array is written in one call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr dest, [MarshalAs(UnmanagedType.LPArray)] long[] source, uint count);

        #endregion
        #region delegates
        /// <summary>
        /// Each delegate matches the signature of one method so that method can call itself again
        /// on the UI thread through Control.Invoke when InvokeRequired is true.
        /// </summary>
        public delegate void SetFritzBoxIPDlg(string strFritzBox);
        public delegate void SetUpdateIntervalDlg(double sec);
        public delegate void SetMaxBitRateDlg(long lkbs);
        public delegate void SetTitleDlg(string strTitle);
        public delegate void SetFontDlg(Font fFont);
        public delegate void SetHTMLColorDlg(string strHTMLColor);
        public delegate void StartDlg();
        public delegate void StopDlg();
        public delegate void TerminateDlg();
        public delegate void OnPaintDlg(PaintEventArgs e);
        public delegate void AddPointDlg(long newDownValue, long newUpValue);
        public delegate void SwitchUpperBottomDlg(Boolean bUpperIsBottom);
        public delegate void SetToolTipDlg();
        public delegate void SetIconPathDlg(string strIconPath);
        #endregion
        #region variables
        /// <summary>
        /// When true the upper graph half shows download and the lower half upload; when false the
        /// halves swap. Also published to shared memory slot 8.
        /// </summary>
        protected Boolean m_bUpperIsBottom;
        /// <summary>
        /// Number of samples kept in each history list, derived from the control width in the Load
        /// handler and OnResize.
        /// </summary>
        protected Int32 m_iMaxPoints;
        /// <summary>
        /// History lists hold the oldest sample first; -1 marks an empty slot, which is drawn on
        /// the baseline and printed as "-".
        /// </summary>
        protected List<long> m_alDownValues = new List<long>();
        protected List<long> m_alUpValues = new List<long>();
        /// <summary>
        /// Scale maxima for the two graph halves and the tooltip, in the same unit as the samples;
        /// a sample equal to its maximum fills its half exactly.
        /// </summary>
        protected long m_lMaxDownValues;
        protected long m_lMaxUpValues;
        /// <summary>
        /// Router-reported layer-1 rates divided by 8, set by CallbackGetCommonLinkPropertiesAsync
        /// and copied by the limit setters for inputs of -1 and 0.
        /// </summary>
        protected long m_lFritzDownstreamMaxBitRate;
        protected long m_lFritzUpstreamMaxBitRate;
        /// <summary>
        /// Values stored by the limit setters: lkbs * 1024 for positive input, otherwise -1 or 0 as
        /// given. AddPoint grows the maximum only while this is 0
        /// and clamps samples while it is -1; CallbackGetCommonLinkPropertiesAsync prefers it over
        /// the router rate when it is positive.
        /// </summary>
        protected long m_lUserDownstreamMaxBitRate;
        protected long m_lUserUpstreamMaxBitRate;
        protected String m_strFritzBox = "fritz.box";
        /// <summary>
        /// Totals from the last successful sample, shown only in the tooltip.
        /// </summary>
        protected long m_lTotalBytesReceived;
        protected long m_lTotalBytesSent;

        protected String m_strWANCommonInterfaceConfigControlURL;

        /// <summary>
        /// OnPaint compares the up and down colours with exactly these default values to decide
        /// whether to use the bundled arrow bitmaps, so changing a default here also needs the
        /// matching comparison in OnPaint changed.
        /// </summary>
        protected Color m_cUpColor = Color.FromArgb(126, 228, 68);
        protected Color m_cDownColor = Color.FromArgb(78, 154, 230);
        protected Color m_cBackColor = Color.FromArgb(28, 36, 40);
        protected Color m_cGridColor = Color.FromArgb(50, 50, 50);
        protected Color m_cBorderColor = Color.FromArgb(94, 97, 108);
        protected Color m_cTitleColor = Color.LightGray;
        protected String m_strTitle = "Fritz!Box Traffic";
        protected Font m_fTitleFont = new Font("Segoe UI", 11, FontStyle.Bold, GraphicsUnit.Pixel);
        protected Font m_fUpDownFont = new Font("Segoe UI", 9, FontStyle.Regular, GraphicsUnit.Pixel);
        /// <summary>
        /// When true rates are formatted in Mbit/s or Gbit/s; published to shared memory slot 7 as
        /// 0 when true and 1 when false.
        /// </summary>
        protected Boolean m_bShowAsBits = false;
        private ToolTip toolTip;
        /// <summary>
        /// Interval in seconds last passed to SetUpdateInterval; the timer itself holds the value
        /// in milliseconds.
        /// </summary>
        protected double m_dUpdateInterval = 5;

        /// <summary>
        /// The bundled bitmaps are assigned in the Load handler; the two user bitmaps stay null
        /// until a path to an existing file is set.
        /// </summary>
        private Bitmap ImgModem;
        private Bitmap ImgUserUpArrow;
        private Bitmap ImgUserDownArrow;
        private Bitmap ImgDefaultUpArrow;
        private Bitmap ImgDefaultDownArrow;

        /// <summary>
        /// Slot count of the shared-memory record written by AddPoint and of the arrow outline.
        /// </summary>
        private const Int32 MAXDATA = 9;
        private long[] m_ishSendData = new long[MAXDATA];
        /// <summary>
        /// Win32 INVALID_HANDLE_VALUE, telling CreateFileMapping to use paging-file backing.
        /// </summary>
        IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private IntPtr m_hshHandle;
        /// <summary>
        /// Byte size of the mapping and of each copy: Marshal.SizeOf(long) is 8, so 8 * 9 = 72
        /// bytes.
        /// </summary>
        public uint m_ishFileSize = (uint)(Marshal.SizeOf(typeof(long)) * (MAXDATA));
        /// <summary>
        /// Name under which other processes can open the shared block.
        /// </summary>
        private const String m_sshmemoryfilename = "Fritz!Box-Traffic-MappingObject";
        /// <summary>
        /// Base address of the mapped view; zero means no mapping, and Stop resets it to zero after
        /// unmapping.
        /// </summary>
        private IntPtr m_pshBuffer;

        /// <summary>
        /// Read only by Start, so a change takes effect at the next Start.
        /// </summary>
        private Boolean m_bDeskBandDataEnabled = true;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, which is
        /// why AddPoint and SetToolTip check InvokeRequired.
        /// </summary>
        System.Timers.Timer UpdateTimer;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Drives the overlay in OnPaint: any state but On replaces the curves with a rotated red
        /// message.
        /// </summary>
        private enum Status
        {
            On,
            Off,
            Error,
            Checking
        }
        private Status m_eStatus = Status.Off;
        #endregion
        /// <summary>
        /// Nine-point outline of an up arrow inside a 16x16 box, filled in the Load handler and
        /// drawn by OnPaint when no bitmap icon applies; the last point repeats the first, closing
        /// the shape.
        /// </summary>
        private Point[] m_pUpArrow = new Point[MAXDATA];
        /// <summary>
        /// Enables double-buffered owner painting so the frequent Invalidate calls redraw without
        /// flicker. It then creates the poll timer disabled, with 5000 ms matching the 5 s default
        /// of m_dUpdateInterval; CallbackGetCommonLinkPropertiesAsync enables it later.
        /// </summary>
        public FritzBoxTrafficMonitorAppControl()
        {
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            // InitializeComponent sets BackColor to Transparent, so the next line has to come
            // after it to restore the dark background.
            InitializeComponent();
            this.BackColor = m_cBackColor;
            UpdateTimer = new System.Timers.Timer();
            UpdateTimer.Interval = 5000;
            UpdateTimer.Enabled = false;
            UpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            toolTip = new System.Windows.Forms.ToolTip();
            // The tooltip appears after 3 s of hovering and stays for 5 s; SetToolTip fills it
            // with the initial zero maxima and totals.
            toolTip.InitialDelay = 3000;
            toolTip.AutoPopDelay = 5000;
            SetToolTip();
        }
        #region callbacks
        /// <summary>
        /// Loads the bundled bitmaps, builds the arrow outline and sizes both history lists from
        /// the width at load time.
        /// </summary>
        private void FritzBoxTrafficMonitorControl_Load(object sender, EventArgs e)
        {
            ImgModem = FBTrafficMonitorLib.Properties.Resources.modem;
            ImgDefaultUpArrow = FBTrafficMonitorLib.Properties.Resources.arrow_up_green;
            ImgDefaultDownArrow = FBTrafficMonitorLib.Properties.Resources.arrow_down_blue;

            m_pUpArrow[0] = new Point(8, 2);
            m_pUpArrow[1] = new Point(13, 7);
            m_pUpArrow[2] = new Point(10, 7);
            m_pUpArrow[3] = new Point(10, 13);
            m_pUpArrow[4] = new Point(5, 13);
            m_pUpArrow[5] = new Point(5, 7);
            m_pUpArrow[6] = new Point(2, 7);
            m_pUpArrow[7] = new Point(7, 2);
            m_pUpArrow[8] = new Point(8, 2);
            
            // With the designer width of 156: 156 / 10 * 10 = 150, and 150 / 5 = 30 slots of -1 in
            // each list.
            m_iMaxPoints = (((this.Width / 10) * 10) / 5);
            for (int x = 0; x < m_iMaxPoints; x++)
            {
                m_alDownValues.Add(-1);
                m_alUpValues.Add(-1);
            }
            // The final count adds one slot, giving 31 for width 156. The loops below pad the
            // front with -1 or trim the oldest front entries, so the newest sample always stays at
            // the end.
            m_iMaxPoints = (((this.Width / 10) * 10) / 5) + 1;
            while (m_iMaxPoints < m_alDownValues.Count)
            {
                m_alDownValues.RemoveAt(0);
            }
            while (m_iMaxPoints > m_alDownValues.Count)
            {
                m_alDownValues.Insert(0, -1);
            }
            while (m_iMaxPoints < m_alUpValues.Count)
            {
                m_alUpValues.RemoveAt(0);
            }
            while (m_iMaxPoints > m_alUpValues.Count)
            {
                m_alUpValues.Insert(0, -1);
            }
        }
        /// <summary>
        /// Records one sample pair. It is called from the poll callback on a thread-pool thread and
        /// runs itself again on the UI thread, so the lists never change while OnPaint reads them.
        /// </summary>
        private void AddPoint(long newDownValue, long newUpValue)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.AddPointDlg(AddPoint), new object[] { newDownValue, newUpValue });
                return;
            }
            
            // With a limit of 0 the scale maximum only grows: a sample of 6,000,000 against a
            // maximum of 5,000,000 raises the maximum to 6,000,000. It stays there until Stop or a
            // limit setter resets it.
            if (m_lUserDownstreamMaxBitRate == 0)
            {
                if (newDownValue > m_lMaxDownValues)
                {
                    m_lMaxDownValues = newDownValue;
                }
            }
            if (m_lUserUpstreamMaxBitRate == 0)
            {
                if (newUpValue > m_lMaxUpValues)
                {
                    m_lMaxUpValues = newUpValue;
                }
            }
            // With a limit of -1 samples are clipped to the current maximum instead, so the curve
            // stays inside its half.
            if (m_lUserDownstreamMaxBitRate == -1)
            {
                if (newDownValue > m_lMaxDownValues)
                {
                    newDownValue = m_lMaxDownValues;
                }
            }
            if (m_lUserUpstreamMaxBitRate == -1)
            {
                if (newUpValue > m_lMaxUpValues)
                {
                    newUpValue = m_lMaxUpValues;
                }
            }
            // Appending at the end and removing index 0 keeps each list at m_iMaxPoints with the
            // oldest sample first, the order OnPaint draws from left to right.
            m_alDownValues.Add(newDownValue);
            m_alUpValues.Add(newUpValue);

            if (m_alDownValues.Count > m_iMaxPoints)
            {
                m_alDownValues.RemoveAt(0);
            }
            if (m_alUpValues.Count > m_iMaxPoints)
            {
                m_alUpValues.RemoveAt(0);
            }

            // Publishes the latest state only while a view is mapped. Slots are [0] UTC ticks, [1]
            // down, [2] up, [3] max down, [4] max up, [5] down colour, [6] up colour, [7] 0 for
            // bits else 1, [8] 0 when upper-is-bottom else 1.
            if (m_pshBuffer != IntPtr.Zero)
            {
                m_ishSendData[0] = DateTime.UtcNow.Ticks;
                m_ishSendData[1] = newDownValue;
                m_ishSendData[2] = newUpValue;
                m_ishSendData[3] = m_lMaxDownValues;
                m_ishSendData[4] = m_lMaxUpValues;
                // Colours are packed as 0xRRGGBB: the default down colour (78, 154, 230) gives 78
                // * 65536 + 154 * 256 + 230 = 5151462.
                m_ishSendData[5] = (m_cDownColor.R << 16) + (m_cDownColor.G << 8) + m_cDownColor.B;
                m_ishSendData[6] = (m_cUpColor.R << 16) + (m_cUpColor.G << 8) + m_cUpColor.B;
                m_ishSendData[7] = m_bShowAsBits ? 0 : 1;
                m_ishSendData[8] = m_bUpperIsBottom ? 0 : 1;

                try
                {
                    // Writes the full 72-byte record in one call; any exception is swallowed, so a
                    // failed copy does not stop the graph update.
                    CopyMemory(m_pshBuffer, m_ishSendData, m_ishFileSize);
                }
                catch
                {
                }
            }
            // Requests a repaint so OnPaint shows the appended sample.
            this.Invalidate();
        }

        /// <summary>
        /// Formats a byte count for display, and negative input, including the -1 empty marker,
        /// gives "-". With binBits the count is multiplied by 8 and shown with binary mega and giga
        /// divisors; otherwise bytes step through kB, MB and GB. Each unit is split into three
        /// ranges printed with three, two and one decimals, and ToString uses the current culture's
        /// decimal separator.
        /// </summary>
        private String GetTrafficString(long lByte, Boolean binBits)
        {
            double dbit = lByte * 8;
            double dByte = lByte;
            if (lByte < 0) return "-";
            if (binBits)
            {
                // Example: 1000 bytes is 8000 bits, below the first bound, so 8000 / 1048576
                // prints "0.008 Mbit/s".
                if(dbit >= 0 && dbit < 10484712.0)
                    return (dbit / (1024.0 * 1024.0)).ToString("0.000") +" Mbit/s";
                if (dbit >= 10484712.0 && dbit < 104847115.0)
                    return (dbit / (1024.0 * 1024.0)).ToString("0.00") + " Mbit/s";
                if (dbit >= 104847115.0 && dbit < 1048471143.0)
                    return (dbit / (1024.0 * 1024.0)).ToString("0.0") + " Mbit/s";
                if (dbit >= 1048471143.0 && dbit < 10736773994.0)
                    return (dbit / (1024.0 * 1024.0 * 1024.0)).ToString("0.000") + " Gbit/s";
                if (dbit >= 10736773994.0 && dbit < 107373538154.0)
                    return (dbit / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " Gbit/s";
                if (dbit >= 107373538154.0 && dbit < 1073677399490.0)
                    return (dbit / (1024.0 * 1024.0 * 1024.0)).ToString("0.0") + " Gbit/s";
                return (dbit / 1073677399490.0).ToString("0") + " Gbit/s";
            }
            else
            {
                // Example: 5000 bytes falls in the first range and prints 5000 / 1024 as "4.883
                // kB/s"; 2,000,000 bytes reaches the first MB range and prints 2000000 / 1048576
                // as "1.907 MB/s".
                if (lByte >= 0 && lByte < 10239)
                    return (dByte / (1024.0)).ToString("0.000") + " kB/s";
                if (lByte >= 10239 && lByte < 102390)
                    return (dByte / (1024.0)).ToString("0.00") + " kB/s";
                if (lByte >= 102390 && lByte < 1023898)
                    return (dByte / (1024.0)).ToString("0.0") + " kB/s";
                if (lByte >= 1023898 && lByte < 10484712)
                    return (dByte / (1024.0 * 1024.0)).ToString("0.000") + " MB/s";
                if (lByte >= 10484712 && lByte < 104847115)
                    return (dByte / (1024.0 * 1024.0)).ToString("0.00") + " MB/s";
                if (lByte >= 104847115 && lByte < 1048471143)
                    return (dByte / (1024.0 * 1024.0)).ToString("0.0") + " MB/s";
                if (lByte >= 1048471143 && lByte < 10736773994)
                    return (dByte / (1024.0 * 1024.0 * 1024.0)).ToString("0.000") + " GB/s";
                if (lByte >= 10736773994 && lByte < 107373538154)
                    return (dByte / (1024.0 * 1024.0 * 1024.0)).ToString("0.00") + " GB/s";
                if (lByte >= 107373538154 && lByte < 1073677399490)
                    return (dByte / (1024.0 * 1024.0 * 1024.0)).ToString("0.0") + " GB/s";
                return (dByte / 1073677399490.0).ToString("0") + " GB/s";
            }
        }
        /// <summary>
        /// Redraws everything from the fields: the title with the modem icon, two labelled current
        /// values with arrows, the grid, and then either a status message or the two filled curves.
        /// Any exception is swallowed, so a failed paint just ends early.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.OnPaintDlg(OnPaint), new object[] { e });
                return;
            }

            try
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                List<long> UpValues;
                List<long> DownValues;
                long maxUp;
                long maxDown;
                String strUpText, strDownText;
                Color UpColor, DownColor;
                Bitmap ImgUp, ImgDown;
                Bitmap BlankImg = new Bitmap(16, 16);
                Bitmap BlankImg2 = new Bitmap(16, 16);

                Boolean bUseDefaultImageUp = false;
                Boolean bUseDefaultImageDown = false;

                // In this method the Up-prefixed locals describe the upper half and the
                // Down-prefixed ones the lower half. This branch puts downloads on top.
                if (m_bUpperIsBottom)
                {
                    UpValues = m_alDownValues;
                    DownValues = m_alUpValues;
                    strUpText = "Down:";
                    strDownText = "Up:";
                    UpColor = m_cDownColor;
                    DownColor = m_cUpColor;

                    // A user bitmap wins. Otherwise the bundled arrow is used only while the
                    // colour still equals its default, so a recoloured series gets an arrow drawn
                    // in its own colour. The bUseDefaultImage flags mean a bitmap is ready and
                    // skip the polygon drawing below.
                    if (ImgUserUpArrow != null)
                    {
                        ImgDown = ImgUserUpArrow;
                        bUseDefaultImageDown = true;
                    }
                    else if(m_cUpColor == Color.FromArgb(126, 228, 68))
                    {
                        ImgDown = ImgDefaultUpArrow;
                        bUseDefaultImageDown = true;
                    }
                    else
                        ImgDown = BlankImg;

                    if (ImgUserDownArrow != null)
                    {
                        ImgUp = ImgUserDownArrow;
                        bUseDefaultImageUp = true;
                    }
                    else if(m_cDownColor == Color.FromArgb(78, 154, 230))
                    {
                        ImgUp = ImgDefaultDownArrow;
                        bUseDefaultImageUp = true;
                    }
                    else
                        ImgUp = BlankImg2;
                    
                    maxUp = m_lMaxDownValues;
                    maxDown = m_lMaxUpValues;
                }
                else
                {
                    // Default layout: uploads on top, downloads below.
                    UpValues = m_alUpValues;
                    DownValues = m_alDownValues;
                    strUpText = "Up:";
                    strDownText = "Down:";
                    UpColor = m_cUpColor;
                    DownColor = m_cDownColor;

                    if (ImgUserUpArrow != null)
                    {
                        ImgUp = ImgUserUpArrow;
                        bUseDefaultImageUp = true;
                    }
                    else if(m_cUpColor == Color.FromArgb(126, 228, 68))
                    {
                        ImgUp = ImgDefaultUpArrow;
                        bUseDefaultImageUp = true;
                    }
                    else
                        ImgUp = BlankImg;

                    if (ImgUserDownArrow != null)
                    {
                        ImgDown = ImgUserDownArrow;
                        bUseDefaultImageDown = true;
                    }
                    else if(m_cDownColor == Color.FromArgb(78, 154, 230))
                    {
                        ImgDown = ImgDefaultDownArrow;
                        bUseDefaultImageDown = true;
                    }
                    else
                        ImgDown = BlankImg2;

                    maxDown = m_lMaxDownValues;
                    maxUp = m_lMaxUpValues;
                }

                Brush UpBrush = new SolidBrush(UpColor);
                Brush DownBrush = new SolidBrush(DownColor);
                Brush titleBrush = new SolidBrush(m_cTitleColor);

                const Int32 yTitleOffset = 45;
                const Int32 xPicOffset = 20;

                // Layout for the default 156x172 size: realWidth = 150 - 10 = 140, realHeight =
                // (127 / 11) * 10 = 110, x_Offset = 16 / 2 - 1 = 7 and y_Offset = 17 / 2 = 8. The
                // top 45 pixels hold the title and labels.
                Int32 realWidth = (((this.Width / 10) * 10) - 10);
                Int32 realHeight = ((((this.Height - yTitleOffset) / (10 + 1))) * 10);
                Int32 x_Offset = ((this.Width - realWidth) / 2) - 1;
                Int32 y_Offset = (((this.Height - yTitleOffset) - realHeight) / 2);

                // Continuing the example: yTop = 53, yCenter = 108 and yBottom = 163, so each half
                // is 55 pixels high. The upper curve rises from yCenter and the lower one from
                // yBottom.
                Int32 yOffset = yTitleOffset + y_Offset;
                Int32 yCenter = realHeight / 2 + yOffset;
                Int32 yTop = yOffset;
                Int32 realTopHeight = yCenter - yTop;
                Int32 yBottom = realHeight + yOffset;
                Int32 realBottomHeight = yBottom - yCenter;

                // Paints the background explicitly because painting is fully owner-drawn
                // (UserPaint with AllPaintingInWmPaint).
                g.FillRectangle(new SolidBrush(m_cBackColor), 0, 0, this.Width, this.Height);

                // Centres the title plus a 20-pixel gap for the 16x16 modem icon, which is drawn
                // just left of the text and vertically centred on it.
                g.DrawString(m_strTitle, m_fTitleFont, titleBrush, ((this.Width - g.MeasureString(m_strTitle, m_fTitleFont).Width+ xPicOffset) / 2), 1);
                g.DrawImage(ImgModem, (this.Width - g.MeasureString(m_strTitle, m_fTitleFont).Width + xPicOffset) / 2 - xPicOffset, (g.MeasureString(m_strTitle, m_fTitleFont).Height / 2) + 1 - 8, 16, 16);
                // When no bitmap applies, the arrow outline is filled in the series colour into a
                // blank 16x16 bitmap. Rotate180FlipX flips it top to bottom, so the download arrow
                // points down in either layout.
                if (!bUseDefaultImageUp)
                {
                    Graphics gup = Graphics.FromImage(ImgUp);
                    gup.FillPolygon(UpBrush, m_pUpArrow);
                    if (m_bUpperIsBottom)
                        ImgUp.RotateFlip(RotateFlipType.Rotate180FlipX);
                    gup.Dispose();
                }
                
                if (!bUseDefaultImageDown)
                {
                    Graphics gdown = Graphics.FromImage(ImgDown);
                    gdown.FillPolygon(DownBrush, m_pUpArrow);
                    if (!m_bUpperIsBottom)
                        ImgDown.RotateFlip(RotateFlipType.Rotate180FlipX);
                    gdown.Dispose();
                }

                
                // The labels show the last element of each list, the sample AddPoint appended most
                // recently.
                String strUp = GetTrafficString(UpValues[UpValues.Count - 1], m_bShowAsBits);
                String strDown = GetTrafficString(DownValues[UpValues.Count - 1], m_bShowAsBits);

                // Each half of realWidth holds one column with arrow, label and value centred in
                // it. The left column belongs to the upper curve, and the right column, shifted by
                // realWidth / 2, belongs to the lower one.
                g.DrawImage(ImgUp, ((realWidth / 2) - g.MeasureString(strUpText, m_fUpDownFont).Width - 16) / 2+x_Offset, g.MeasureString(strUpText, m_fUpDownFont).Height / 2 - 8 + 18, 16, 16);
                g.DrawString(strUpText, m_fUpDownFont, UpBrush, (((realWidth / 2) - g.MeasureString(strUpText, m_fUpDownFont).Width + 16) / 2)+x_Offset, 19);
                g.DrawString(strUp, m_fUpDownFont, UpBrush, (((realWidth / 2) - g.MeasureString(strUp, m_fUpDownFont).Width)) / 2 +x_Offset, g.MeasureString(strUpText, m_fUpDownFont).Height + +19);

                g.DrawImage(ImgDown, ((realWidth / 2) - g.MeasureString(strDownText, m_fUpDownFont).Width - 16) / 2 + (realWidth / 2)+x_Offset, g.MeasureString(strUpText, m_fUpDownFont).Height / 2 - 8 + 18, 16, 16);
                g.DrawString(strDownText, m_fUpDownFont, DownBrush, (((realWidth / 2) - g.MeasureString(strDownText, m_fUpDownFont).Width + 16) / 2) + (realWidth / 2) +x_Offset, 19);
                g.DrawString(strDown, m_fUpDownFont, DownBrush, (((realWidth / 2) - g.MeasureString(strDown, m_fUpDownFont).Width)) / 2 + (realWidth / 2) +x_Offset, g.MeasureString(strUpText, m_fUpDownFont).Height + +19);


                // Horizontal grid lines run every realHeight / 10 pixels (11 in the example);
                // half-step lines are added only when a step exceeds 16 pixels.
                for (int i = yTop; i <= yBottom; i += realHeight / 10)
                {
                    g.DrawLine(new Pen(m_cGridColor, 1), x_Offset, i, realWidth + x_Offset, i);
                    if (realHeight / 10 > 16)
                        g.DrawLine(new Pen(m_cGridColor, 1), x_Offset, i + realHeight / 20, realWidth + x_Offset, i + realHeight / 20);
                }

                // Vertical grid lines run every realWidth / 10 pixels (14 in the example);
                // half-step lines are added only when a step exceeds 25 pixels.
                for (int i = 0; i <= realWidth; i += realWidth / 10)
                {
                    g.DrawLine(new Pen(m_cGridColor, 1), i + x_Offset, yTop, i + x_Offset, yBottom - 1);
                    if (realWidth / 10 > 25)
                        g.DrawLine(new Pen(m_cGridColor, 1), i + realWidth / 20 + x_Offset, yTop, i + realWidth / 20 + x_Offset, yBottom - 1);
                }

                // Status On leaves the text empty and skips the overlay.
                String strInfoText = "";
                switch (m_eStatus)
                {
                    case Status.Off: strInfoText = "offline"; break;
                    case Status.Error: strInfoText = "check config"; break;
                    case Status.Checking: strInfoText = "checking..."; break;
                }
                // Any state but On replaces the curves. The message is rotated by the angle of the
                // grid diagonal, atan(110 / 140), about 38 degrees in the example, around
                // (realWidth / 2, yCenter), and the method returns before any curve is drawn.
                if (m_eStatus != Status.On)
                {

                    Matrix transform = new Matrix();
                    transform.RotateAt((float)(Math.Atan(((double)(yBottom - yTop) / (double)(realWidth))) * (180.0 / Math.PI)), new Point(realWidth / 2, yCenter));
                    g.Transform = transform;

                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    g.DrawString(strInfoText, m_fTitleFont, new SolidBrush(Color.Red),
                        (realWidth - g.MeasureString(strInfoText, m_fTitleFont).Width) / 2 + x_Offset,
                        yCenter - g.MeasureString(strInfoText, m_fTitleFont).Height / 2);
                    transform.Reset();
                    transform.Dispose();
                    BlankImg.Dispose();
                    BlankImg2.Dispose();
                    UpBrush.Dispose();
                    DownBrush.Dispose();
                    titleBrush.Dispose();
                    return;
                }

                // One point every 5 pixels: a realWidth of 140 gives 140 / 5 + 1 = 29 points, read
                // from the end of each list so the newest sample is drawn last.
                Point[] pUp = new Point[(realWidth / 5) + 1];
                Point[] pDown = new Point[(realWidth / 5) + 1];
                Int32 first = UpValues.Count - pUp.Length;

                System.Drawing.Drawing2D.GraphicsPath pathUp = new System.Drawing.Drawing2D.GraphicsPath();
                System.Drawing.Drawing2D.GraphicsPath pathDown = new System.Drawing.Drawing2D.GraphicsPath();
                // Each path starts with a vertical edge at the left, from its baseline to the
                // first sample. It then follows the points and closes down the right edge and back
                // along the baseline.
                pathUp.AddLine(x_Offset, yCenter, x_Offset, (int)(yCenter - (realTopHeight * ((double)UpValues[first] / (double)maxUp))));
                pathDown.AddLine(x_Offset, yBottom, x_Offset, (int)(yBottom - (realBottomHeight * ((double)DownValues[first] / (double)maxDown))));
                for (int i = 0; i * 5 <= realWidth; i++)
                {
                    // Height scales linearly to the maximum: with realBottomHeight 55, a sample of
                    // half maxDown lands at 163 - 27.5, truncated to 135. A zero sample is lifted
                    // one pixel so a line stays visible, while -1 is pinned to the baseline so
                    // empty slots draw nothing.
                    pDown[i].X = i * 5 + x_Offset; pDown[i].Y = (int)(yBottom - (realBottomHeight * ((double)DownValues[first + i] / (double)maxDown)));
                    if (pDown[i].Y == yBottom)
                        pDown[i].Y = yBottom - 1;
                    if (DownValues[first + i] == -1) pDown[i].Y = yBottom;

                    pUp[i].X = i * 5 + x_Offset; pUp[i].Y = (int)(yCenter - (realTopHeight * ((double)UpValues[first + i] / (double)maxUp)));
                    if (pUp[i].Y == yCenter)
                        pUp[i].Y = yCenter - 1;
                    if (UpValues[first + i] == -1) pUp[i].Y = yCenter;
                }
                pathUp.AddLines(pUp);
                pathUp.AddLine(realWidth + x_Offset, pUp[pUp.GetUpperBound(0)].Y, realWidth + x_Offset, yCenter);
                pathUp.AddLine(realWidth + x_Offset, yCenter, x_Offset, yCenter);

                pathDown.AddLines(pDown);
                pathDown.AddLine(realWidth + x_Offset, pDown[pDown.GetUpperBound(0)].Y, realWidth + x_Offset, yBottom);
                pathDown.AddLine(realWidth + x_Offset, yBottom, x_Offset, yBottom);

                // Each fill is clipped to its own half, so a value above the maximum cannot spill
                // into the other half or the title area; the previous clip is restored after each
                // fill.
                Region oldClip = g.Clip;

                g.Clip = new Region(new Rectangle(x_Offset, yTop, realWidth + x_Offset, realTopHeight));
                g.FillPath(UpBrush, pathUp);
                g.Clip = oldClip;

                oldClip = g.Clip;
                g.Clip = new Region(new Rectangle(x_Offset, yCenter, realWidth + x_Offset, realBottomHeight));
                g.FillPath(DownBrush, pathDown);
                g.Clip = oldClip;

                // The centre divider and the outer frame are drawn last so they lie on top of the
                // fills.
                g.DrawLine(new Pen(m_cBorderColor, 1), x_Offset, yCenter, realWidth + x_Offset, yCenter);
                g.DrawRectangle(new Pen(m_cBorderColor, 1), x_Offset, yTop, realWidth, realHeight);
                // Disposes the blank bitmaps, brushes, paths and clip region created during this
                // paint.
                BlankImg.Dispose();
                BlankImg2.Dispose();
                UpBrush.Dispose();
                DownBrush.Dispose();
                titleBrush.Dispose();
                pathUp.Dispose();
                pathDown.Dispose();
                oldClip.Dispose();
                GC.Collect();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Resizes both lists to (Width / 10 * 10) / 5 + 1 entries, which is 41 for width 206. It
        /// drops the oldest entries from the front or inserts -1 there, so the newest samples stay
        /// at the right edge.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (m_alDownValues == null)
                return;
            m_iMaxPoints = (((this.Width / 10) * 10) / 5) + 1;
            while (m_iMaxPoints < m_alDownValues.Count)
            {
                m_alDownValues.RemoveAt(0);
                m_alUpValues.RemoveAt(0);
            }
            while (m_iMaxPoints > m_alDownValues.Count)
            {
                m_alDownValues.Insert(0, -1);
                m_alUpValues.Insert(0, -1);
            }
            this.Invalidate();
        }
        #endregion
        #region background
        /// <summary>
        /// Reads the router's UPnP device description on port 49000 and returns the controlURL of
        /// the first service whose XML contains WANCommonInterfaceConfig:1. A failed download
        /// returns null, and a description without such a service returns the fixed default path.
        /// </summary>
        private String GetWANCommonInterfaceConfigControlURL(String strFritzBox)
        {
            WebClient client = new WebClient();
            client.Encoding = System.Text.Encoding.UTF8;

            client.Headers.Add("Content-Type", "text/xml; charset=\"utf-8\"");

            String r = null;
            try
            {
                r = client.DownloadString("http://" + strFritzBox + ":49000/igddesc.xml");
            }
            catch
            {
                client.Dispose();
                return null;
            }
            client.Dispose();

            XmlDocument xmlDoc = new XmlDocument(); //* create an xml document object.
            // A null XmlResolver stops LoadXml from fetching external DTDs or entities named in
            // the downloaded text. Malformed text makes LoadXml throw an XmlException, which
            // propagates to the caller.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(r);//* load the text into the object

            XmlNodeList list = xmlDoc.GetElementsByTagName("service");
            foreach (XmlNode entry in list)
            {
                // Matching on InnerXml finds the service type string in any child element; the
                // element name is lower-cased before comparison, so controlURL matches in any
                // letter case.
                if (entry.InnerXml.Contains("WANCommonInterfaceConfig:1"))
                {
                    foreach (XmlNode item in entry.ChildNodes)
                        if (item.Name.ToLower() == "controlurl")
                            return item.InnerText;
                }
            }
            return "/upnp/control/WANCommonIFC1";
        }

        /// <summary>
        /// Fields parsed from the GetAddonInfos reply; CallbackGetFritzDSLAddonInfosAsync reads the
        /// two byte rates and the two byte totals.
        /// </summary>
        private class FritzDSLAddonInfos
        {
            public Int64 NewByteSendRate;
            public Int64 NewByteReceiveRate;
            public Int64 NewPacketSendRate;
            public Int64 NewPacketReceiveRate;
            public Int64 NewTotalBytesSent;
            public Int64 NewTotalBytesReceived;
            public Int64 NewAutoDisconnectTime;
            public Int64 NewIdleDisconnectTime;
            public String NewDNSServer1;
            public String NewDNSServer2;
            public String NewVoipDNSServer1;
            public String NewVoipDNSServer2;
            public Int64 NewUpnpControlEnabled;
            public Int64 NewRoutedBridgedModeBoth;

        }
        private delegate FritzDSLAddonInfos GetFritzDSLAddonInfosDlg(String strFritzBox);
        /// <summary>
        /// Posts a SOAP GetAddonInfos request to the resolved control URL and pulls each listed
        /// tag's text out of the reply by string search. Any exception, from the network or from
        /// parsing, makes it return null, which the callback treats as an error sample.
        /// </summary>
        private FritzDSLAddonInfos GetFritzDSLAddonInfos(String strFritzBox)
        {
            FritzDSLAddonInfos Infos = new FritzDSLAddonInfos();
            try { 
                WebClient client = new WebClient();
                client.Encoding = System.Text.Encoding.UTF8;

                client.Headers.Add("Content-Type", "text/xml; charset=\"utf-8\"");
                // SOAPACTION names the service type and action, as UPnP control requests require.
                client.Headers.Add("SOAPACTION", "urn:schemas-upnp-org:service:WANCommonInterfaceConfig:1#GetAddonInfos");
                client.Headers.Add("USER-AGENT", "AVM UPnP/1.0 Client 1.0");

                String r; String strBody = @"
<?xml version=""1.0""?>
<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""
s:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/"">
<s:Body><u:GetAddonInfos xmlns:u=""urn:schemas-upnp-org:service:WANCommonInterfaceConfig:1""></u:GetAddonInfos>
</s:Body>
</s:Envelope>";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(strBody);
                byte[] responseArray = client.UploadData("http://" + strFritzBox + ":49000" + m_strWANCommonInterfaceConfigControlURL, "POST", data);
                client.Dispose();
                r = System.Text.Encoding.UTF8.GetString(responseArray);

                foreach (string strFind in new string[] { "NewByteSendRate", "NewByteReceiveRate", "NewPacketSendRate", "NewPacketReceiveRate", "NewTotalBytesSent", "NewTotalBytesReceived", "NewAutoDisconnectTime", "NewIdleDisconnectTime", "NewDNSServer1", "NewDNSServer2", "NewVoipDNSServer1", "NewVoipDNSServer2", "NewUpnpControlEnabled", "NewRoutedBridgedModeBoth" })
                {
                    // start skips "<", the name and ">". For
                    // "<NewByteSendRate>1234</NewByteSendRate>" found at index 100, start = 100 +
                    // 15 + 2 = 117, and the next "<" at 121 gives a length of 4, so the text is
                    // "1234". A missing tag leaves start at strFind.Length + 1 and fails the sample.
                    Int32 start = r.IndexOf("<" + strFind + ">") + strFind.Length + 2;
                    if (start == strFind.Length + 1) throw new FormatException(strFind);
                    Int32 end = r.IndexOf("<", start) - start;
                    String strResponse = r.Substring(start,end);
                    // The first argument of GetStringValue only picks the overload by its type:
                    // numeric fields are parsed, and string fields keep the raw text.
                    switch (strFind)
                    {
                        case "NewByteSendRate": Infos.NewByteSendRate = GetStringValue(Infos.NewByteSendRate, strResponse); break;
                        case "NewByteReceiveRate": Infos.NewByteReceiveRate = GetStringValue(Infos.NewByteReceiveRate, strResponse); break;
                        case "NewPacketSendRate": Infos.NewPacketSendRate = GetStringValue(Infos.NewPacketSendRate, strResponse); break;
                        case "NewPacketReceiveRate": Infos.NewPacketReceiveRate = GetStringValue(Infos.NewPacketReceiveRate, strResponse); break;
                        case "NewTotalBytesSent": Infos.NewTotalBytesSent = GetStringValue(Infos.NewTotalBytesSent, strResponse); break;
                        case "NewTotalBytesReceived": Infos.NewTotalBytesReceived = GetStringValue(Infos.NewTotalBytesReceived, strResponse); break;
                        case "NewAutoDisconnectTime": Infos.NewAutoDisconnectTime = GetStringValue(Infos.NewAutoDisconnectTime, strResponse); break;
                        case "NewIdleDisconnectTime": Infos.NewIdleDisconnectTime = GetStringValue(Infos.NewIdleDisconnectTime, strResponse); break;
                        case "NewDNSServer1": Infos.NewDNSServer1 = GetStringValue(Infos.NewDNSServer1, strResponse); break;
                        case "NewDNSServer2": Infos.NewDNSServer2 = GetStringValue(Infos.NewDNSServer2, strResponse); break;
                        case "NewVoipDNSServer1": Infos.NewVoipDNSServer1 = GetStringValue(Infos.NewVoipDNSServer1, strResponse); break;
                        case "NewVoipDNSServer2": Infos.NewVoipDNSServer2 = GetStringValue(Infos.NewVoipDNSServer2, strResponse); break;
                        case "NewUpnpControlEnabled": Infos.NewUpnpControlEnabled = GetStringValue(Infos.NewUpnpControlEnabled, strResponse); break;
                        case "NewRoutedBridgedModeBoth": Infos.NewRoutedBridgedModeBoth = GetStringValue(Infos.NewRoutedBridgedModeBoth, strResponse); break;
                    }
                }
            }
            catch
            {
                return null;
            }
            return Infos;

        }

        /// <summary>
        /// Parses decimal text to Int64; text that is unparsable or out of range, such as "abc",
        /// yields 0 instead of an exception.
        /// </summary>
        private Int64 GetStringValue(Int64 VarType, String strResponse)
        {
            try
            {
                return Int64.Parse(strResponse);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// String overload: returns the text unchanged.
        /// </summary>
        private String GetStringValue(String VarType, String strResponse)
        {
            return strResponse;
        }

        /// <summary>
        /// Link data from the GetCommonLinkProperties reply; CallbackGetCommonLinkPropertiesAsync
        /// reads the two layer-1 maximum bit rates.
        /// </summary>
        private class FritzDSLCommonLinkProperties
        {
            public String NewWANAccessType;
            public long NewLayer1UpstreamMaxBitRate;
            public long NewLayer1DownstreamMaxBitRate;
            public String NewPhysicalLinkStatus;

        }
        private delegate FritzDSLCommonLinkProperties GetCommonLinkPropertiesDlg(String strFritzBox);
        /// <summary>
        /// Follows the same request-and-parse pattern as GetFritzDSLAddonInfos, for the
        /// GetCommonLinkProperties action. Start runs it on a thread-pool thread through
        /// BeginInvoke, and it returns null on any exception.
        /// </summary>
        private FritzDSLCommonLinkProperties GetCommonLinkProperties(String strFritzBox)
        {
            FritzDSLCommonLinkProperties Infos = new FritzDSLCommonLinkProperties();
            try { 
                String ControlUrl = GetWANCommonInterfaceConfigControlURL(strFritzBox);
                m_strWANCommonInterfaceConfigControlURL = ControlUrl;

                WebClient client = new WebClient();
                client.Encoding = System.Text.Encoding.UTF8;

                client.Headers.Add("Content-Type", "text/xml; charset=\"utf-8\"");
                client.Headers.Add("SOAPACTION", "urn:schemas-upnp-org:service:WANCommonInterfaceConfig:1#GetCommonLinkProperties");
                client.Headers.Add("USER-AGENT", "AVM UPnP/1.0 Client 1.0");

                String r; String strBody = @"
<?xml version=""1.0""?>
<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""
s:encodingStyle=""http://schemas.xmlsoap.org/soap/encoding/"">
<s:Body><u:GetCommonLinkProperties xmlns:u=""urn:schemas-upnp-org:service:WANCommonInterfaceConfig:1""></u:GetCommonLinkProperties>
</s:Body>
</s:Envelope>";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(strBody);
                System.Windows.Forms.Application.DoEvents();
                byte[] responseArray = client.UploadData("http://" + strFritzBox + ":49000" + ControlUrl, "POST", data);
                client.Dispose();
                r = System.Text.Encoding.UTF8.GetString(responseArray);

                foreach (string strFind in new string[] { "NewWANAccessType", "NewLayer1UpstreamMaxBitRate", "NewLayer1DownstreamMaxBitRate", "NewPhysicalLinkStatus" })
                {
                    Int32 start = r.IndexOf("<" + strFind + ">") + strFind.Length + 2;
                    Int32 end = r.IndexOf("<", start) - start;
                    String strResponse = r.Substring(start, end);
                    switch (strFind)
                    {
                        case "NewWANAccessType": Infos.NewWANAccessType = GetStringValue(Infos.NewWANAccessType, strResponse); break;
                        case "NewLayer1UpstreamMaxBitRate": Infos.NewLayer1UpstreamMaxBitRate = GetStringValue(Infos.NewLayer1UpstreamMaxBitRate, strResponse); break;
                        case "NewLayer1DownstreamMaxBitRate": Infos.NewLayer1DownstreamMaxBitRate = GetStringValue(Infos.NewLayer1DownstreamMaxBitRate, strResponse); break;
                        case "NewPhysicalLinkStatus": Infos.NewPhysicalLinkStatus = GetStringValue(Infos.NewPhysicalLinkStatus, strResponse); break;
                    }
                }
            }
            catch
            {
                return null;
            }
            return Infos;

        }
        /// <summary>
        /// Timer tick on a thread-pool thread: starts GetFritzDSLAddonInfos asynchronously and
        /// returns at once. Passing the delegate as AsyncState lets the callback call EndInvoke on
        /// it.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                GetFritzDSLAddonInfosDlg d = new GetFritzDSLAddonInfosDlg(GetFritzDSLAddonInfos);
                d.BeginInvoke(m_strFritzBox, new AsyncCallback(CallbackGetFritzDSLAddonInfosAsync), d);
                GC.Collect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// EndInvoke returns the parsed reply. Success sets status On, adds the rates and refreshes
        /// the totals and tooltip. Null sets Error and adds a -1 pair, so the graph keeps scrolling
        /// with an empty slot. A reply that arrives after Stop is dropped.
        /// </summary>
        private void CallbackGetFritzDSLAddonInfosAsync(IAsyncResult result)
        {
            FritzDSLAddonInfos info = ((GetFritzDSLAddonInfosDlg)result.AsyncState).EndInvoke(result);
            if (m_eStatus == Status.Off)
                return;

            if (info != null)
            {
                m_eStatus = Status.On;
                AddPoint(info.NewByteReceiveRate, info.NewByteSendRate);
                m_lTotalBytesReceived = info.NewTotalBytesReceived;
                m_lTotalBytesSent = info.NewTotalBytesSent;
                SetToolTip();
            }
            else
            {
                m_eStatus = Status.Error;
                AddPoint(-1,-1);
            }
        }
        /// <summary>
        /// Marks every slot empty (-1) without changing list lengths, keeping the sizes set by the
        /// Load handler and OnResize.
        /// </summary>
        private void Clear()
        {
            for (int i = 0; i < m_alDownValues.Count; i++)
                m_alDownValues[i] = -1;
            for (int i = 0; i < m_alUpValues.Count; i++)
                m_alUpValues[i] = -1;
        }
        #endregion
        #region interface
        /// <summary>
        /// Changing the host stops polling and releases the mapping, and the caller must call Start
        /// again to poll the new host. Passing the same host leaves polling running.
        /// </summary>
        public void SetFritzBoxIP(String strFritzBox)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetFritzBoxIPDlg(SetFritzBoxIP), new object[] { strFritzBox });
                return;
            }
            
            if (strFritzBox != m_strFritzBox)
            {
                Stop();
            }
                m_strFritzBox = strFritzBox;
        }

        /// <summary>
        /// A value of 2.5 seconds becomes 2500 ms, and the cast drops fractions of a millisecond.
        /// System.Timers.Timer rejects an interval of zero or less with ArgumentException.
        /// </summary>
        public void SetUpdateInterval(double sec)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetUpdateIntervalDlg(SetUpdateInterval), new object[] { sec });
                return;
            }
            
                m_dUpdateInterval = sec;
                UpdateTimer.Interval = (int)(sec * 1000);
        }
        /// <summary>
        /// Only changes which half each series uses and repaints; the stored history is unchanged.
        /// </summary>
        public void SwitchUpperBottom(Boolean bUpperIsBottom)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SwitchUpperBottomDlg(SwitchUpperBottom), new object[] { bUpperIsBottom });
                return;
            }
            
            m_bUpperIsBottom = bUpperIsBottom;
            this.Invalidate();
        }

        /// <summary>
        /// Loads a user bitmap for the upload arrow when the file exists; a missing file keeps the
        /// current icon. OnPaint draws it scaled to 16x16 in preference to the bundled arrow.
        /// </summary>
        public void SetUpIconPath(String strIconPath)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetIconPathDlg(SetUpIconPath), new object[] { strIconPath });
                return;
            }
            
            if (File.Exists(strIconPath))
            {
                ImgUserUpArrow = new Bitmap(strIconPath);
            }
        }

        /// <summary>
        /// Download counterpart of SetUpIconPath.
        /// </summary>
        public void SetDownIconPath(String strIconPath)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetIconPathDlg(SetDownIconPath), new object[] { strIconPath });
                return;
            }
            
            if (File.Exists(strIconPath))
            {
                ImgUserDownArrow = new Bitmap(strIconPath);
            }
        }

        /// <summary>
        /// Accepts any text ColorTranslator.FromHtml understands, such as "#FF8000" or a colour
        /// name; text it rejects with an exception keeps the current colour. A colour other than
        /// the default also makes OnPaint draw a coloured arrow instead of the bundled bitmap.
        /// </summary>
        public void SetHTMLColorUp(String strHTMLColor)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetHTMLColorDlg(SetHTMLColorUp), new object[] { strHTMLColor });
                return;
            }
            
            try
            {
                m_cUpColor = System.Drawing.ColorTranslator.FromHtml(strHTMLColor);
            }
            catch
            {
            }
            this.Invalidate();
        }
        /// <summary>
        /// Download counterpart of SetHTMLColorUp, with the same fallback and icon effect.
        /// </summary>
        public void SetHTMLColorDown(String strHTMLColor)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetHTMLColorDlg(SetHTMLColorDown), new object[] { strHTMLColor });
                return;
            }
            
            try
            {
                m_cDownColor = System.Drawing.ColorTranslator.FromHtml(strHTMLColor);
            }
            catch
            {
            }
            this.Invalidate();
        }
        /// <summary>
        /// Colour of the grid lines; text that fails to parse keeps the previous value.
        /// </summary>
        public void SetHTMLColorGrid(String strHTMLColor)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetHTMLColorDlg(SetHTMLColorGrid), new object[] { strHTMLColor });
                return;
            }
            
            try
            {
                m_cGridColor = System.Drawing.ColorTranslator.FromHtml(strHTMLColor);
            }
            catch
            {
            }
            this.Invalidate();
        }
        public void SetHTMLColorBorder(String strHTMLColor)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetHTMLColorDlg(SetHTMLColorBorder), new object[] { strHTMLColor });
                return;
            }
            
            try
            {
                m_cBorderColor = System.Drawing.ColorTranslator.FromHtml(strHTMLColor);
            }
            catch
            {
            }

            this.Invalidate();
        }
        /// <summary>
        /// Updates the control's BackColor as well as the field OnPaint fills with.
        /// </summary>
        public void SetHTMLColorBackground(String strHTMLColor)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetHTMLColorDlg(SetHTMLColorBackground), new object[] { strHTMLColor });
                return;
            }
            
            try
            {
                m_cBackColor = System.Drawing.ColorTranslator.FromHtml(strHTMLColor);
                this.BackColor = m_cBackColor;
            }
            catch
            {
            }
            this.Invalidate();
        }
        public void SetHTMLColorTitle(String strHTMLColor)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetHTMLColorDlg(SetHTMLColorTitle), new object[] { strHTMLColor });
                return;
            }
            
            try
            {
                m_cTitleColor = System.Drawing.ColorTranslator.FromHtml(strHTMLColor);
            }
            catch
            {
            }
            this.Invalidate();
        }

        /// <summary>
        /// For lkbs, -1 and 0 both fall back to the router's rate, which is zero until the link
        /// properties have arrived. A positive value is multiplied by 1024, so 1000 becomes
        /// 1,024,000 in the samples' unit, and any other negative value changes nothing. When the
        /// stored limit changes, the history is cleared and status becomes Checking until the next
        /// successful sample sets it On.
        /// </summary>
        public void SetUpstreamMaxBitRate(long lkbs)
        {
            long lBack = m_lUserUpstreamMaxBitRate;
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetMaxBitRateDlg(SetUpstreamMaxBitRate), new object[] { lkbs });
                return;
            }
            
            if (lkbs == -1)
            {
                m_lUserUpstreamMaxBitRate = lkbs;
                m_lMaxUpValues = m_lFritzUpstreamMaxBitRate;
            }
            if (lkbs == 0)
            {
                m_lUserUpstreamMaxBitRate = lkbs;
                m_lMaxUpValues = m_lFritzUpstreamMaxBitRate;
            }
            if (lkbs > 0)
            {
                m_lUserUpstreamMaxBitRate = lkbs * 1024;
                m_lMaxUpValues = m_lUserUpstreamMaxBitRate;
            }
            

            // Setting the same limit again keeps the history and status.
            if (lBack != m_lUserUpstreamMaxBitRate)
            {
                m_eStatus = Status.Checking;
                this.Clear();
            }
            this.Invalidate();
        }

        /// <summary>
        /// Download counterpart of SetUpstreamMaxBitRate, with the same value rules.
        /// </summary>
        public void SetDownstreamMaxBitRate(long lkbs)
        {
            long lBack = m_lUserDownstreamMaxBitRate;
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetMaxBitRateDlg(SetDownstreamMaxBitRate), new object[] { lkbs });
                return;
            }
            
            if (lkbs == -1)
            {
                m_lUserDownstreamMaxBitRate = lkbs;
                m_lMaxDownValues = m_lFritzDownstreamMaxBitRate;
            }
            if (lkbs == 0)
            {
                m_lUserDownstreamMaxBitRate = lkbs;
                m_lMaxDownValues = m_lFritzDownstreamMaxBitRate;
            }
            if (lkbs > 0)
            {
                m_lUserDownstreamMaxBitRate = lkbs * 1024;
                m_lMaxDownValues = m_lUserDownstreamMaxBitRate;
            }

            if (lBack != m_lUserDownstreamMaxBitRate)
            {
                m_eStatus = Status.Checking;
                this.Clear();
            }
            this.Invalidate();
        }

        /// <summary>
        /// Repaints only when the title text differs from the current one.
        /// </summary>
        public void SetTitle(String strTitle)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetTitleDlg(SetTitle), new object[] { strTitle });
                return;
            }
            
            if (strTitle != m_strTitle)
            {
                m_strTitle = strTitle;
                this.Invalidate();
            }
        }
        /// <summary>
        /// Replaces the title font, which OnPaint also uses for status messages, and repaints.
        /// </summary>
        public void SetTitleFont(Font fFont)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetFontDlg(SetTitleFont), new object[] { fFont });
                return;
            }
            
                if(fFont != m_fTitleFont)
                { 
                    m_fTitleFont = fFont;
                    this.Invalidate();
                }
            
        }
        /// <summary>
        /// Font for the Up/Down labels and the current values.
        /// </summary>
        public void SetUpDownFont(Font fFont)
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetFontDlg(SetUpDownFont), new object[] { fFont });
                return;
            }
                if (fFont != m_fUpDownFont)
                {
                    m_fUpDownFont = fFont;
                    this.Invalidate();
                }
            
        }
        /// <summary>
        /// Runs on a thread-pool thread after Start's request. The layer-1 rates are divided by 8
        /// to match the byte-rate samples, so 40,000,000 becomes 5,000,000. A positive user limit
        /// takes precedence. Success enables the poll timer and sets On; failure keeps the timer
        /// off and shows the error state. A reply that arrives after Stop is dropped.
        /// </summary>
        private void CallbackGetCommonLinkPropertiesAsync(IAsyncResult result)
        {
            FritzDSLCommonLinkProperties info = ((GetCommonLinkPropertiesDlg)result.AsyncState).EndInvoke(result);
            if (m_eStatus == Status.Off)
                return;

            if (info != null)
            {
                m_lFritzDownstreamMaxBitRate = info.NewLayer1DownstreamMaxBitRate / 8;
                m_lFritzUpstreamMaxBitRate = info.NewLayer1UpstreamMaxBitRate / 8;
                if (m_lUserDownstreamMaxBitRate > 0)
                    m_lMaxDownValues = m_lUserDownstreamMaxBitRate;
                else
                    m_lMaxDownValues = m_lFritzDownstreamMaxBitRate;

                if (m_lUserUpstreamMaxBitRate > 0)
                    m_lMaxUpValues = m_lUserUpstreamMaxBitRate;
                else
                    m_lMaxUpValues = m_lFritzUpstreamMaxBitRate;

                SetToolTip();

                // Polling starts only after the maxima are set, so the first sample is already
                // drawn against a scale.
                UpdateTimer.Enabled = true;
                m_eStatus = Status.On;
            }
            else
            {
                UpdateTimer.Enabled = false;
                m_eStatus = Status.Error;
            }
            this.Invalidate();
        }
        /// <summary>
        /// Resets maxima and totals, stops the timer, sets Off, unmaps the shared block and clears
        /// the history. Start can run again afterwards because status is no longer On.
        /// </summary>
        public void Stop()
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.StopDlg(Stop));
                return;
            }
            
                m_lMaxDownValues = 0;
                m_lMaxUpValues = 0;
                m_lTotalBytesSent = 0;
                m_lTotalBytesReceived = 0;
                SetToolTip();
                UpdateTimer.Enabled = false;
                m_eStatus = Status.Off;
            // Zeroing the pointer after unmapping stops AddPoint from writing to the released view
            // and keeps a later Stop from unmapping it again.
            if (m_pshBuffer != IntPtr.Zero)
            {
                try
                {
                    UnmapViewOfFile(m_pshBuffer);
                    CloseHandle(m_hshHandle);
                }
                catch
                {
                }
                m_pshBuffer = IntPtr.Zero;
            }            
            Clear();
            this.Invalidate();
        }
        /// <summary>
        /// Does nothing while status is On. Otherwise it maps shared memory if enabled and not yet mapped, shows
        /// Checking with cleared history, resolves the control URL with a blocking HTTP request on
        /// the calling thread, and fetches the link properties asynchronously; that callback then
        /// enables polling.
        /// </summary>
        public void Start()
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.StartDlg(Start));
                return;
            }

            if (m_eStatus != Status.On)
            {
                if (m_bDeskBandDataEnabled && m_pshBuffer == IntPtr.Zero)
                {
                    try
                    {
                        // CreateFileMapping opens the existing object when one with this name
                        // already exists, so repeated Starts and other processes share the same 72
                        // bytes.
                        m_hshHandle = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, FileMapProtection.PageReadWrite, 0, m_ishFileSize, m_sshmemoryfilename);
                        m_pshBuffer = MapViewOfFile(m_hshHandle, FileMapAccess.FileMapReadWrite, 0, 0, (UIntPtr)m_ishFileSize);
                    }
                    catch
                    {
                    }
                }

                m_eStatus = Status.Checking;
                Clear();
                this.Invalidate();
                m_strWANCommonInterfaceConfigControlURL = GetWANCommonInterfaceConfigControlURL(m_strFritzBox);

                GetCommonLinkPropertiesDlg d = new GetCommonLinkPropertiesDlg(GetCommonLinkProperties);
                d.BeginInvoke(m_strFritzBox, new AsyncCallback(CallbackGetCommonLinkPropertiesAsync), d);
            }
        }

        /// <summary>
        /// Final shutdown: disables and disposes the timer and tooltip, unmaps shared memory and
        /// disposes the control.
        /// </summary>
        public void Terminate()
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.TerminateDlg(Terminate));
                return;
            }

            UpdateTimer.Enabled = false;
            UpdateTimer.Dispose();
            toolTip.Dispose();

            if (m_pshBuffer != IntPtr.Zero)
            {
                try
                {
                    UnmapViewOfFile(m_pshBuffer);
                    CloseHandle(m_hshHandle);
                }
                catch
                {
                }
            }
            
            base.Dispose();

            GC.Collect();
        }
        /// <summary>
        /// Only stores the flag, which decides whether the next Start creates the shared-memory
        /// mapping.
        /// </summary>
        public void SetDeskbandDataEnabeld(Boolean newStatus)
        {            
               if(newStatus != m_bDeskBandDataEnabled)
                    m_bDeskBandDataEnabled = newStatus;
        }

        /// <summary>
        /// Stores the format flag without repainting; the new units appear at the next paint, and
        /// in the tooltip after its next refresh.
        /// </summary>
        public void SetShowAsBits(Boolean newStatus)
        {
            m_bShowAsBits = newStatus;
        }
        /// <summary>
        /// Builds the four-line tooltip: maxima in the chosen rate format, and totals always in
        /// bytes with "/s" removed, so 5,000,000 bytes shows as "4.768 MB".
        /// </summary>
        private void SetToolTip()
        {
            if (InvokeRequired)
            {
                this.Invoke(new FritzBoxTrafficMonitorAppControl.SetToolTipDlg(SetToolTip));
                return;
            }

            toolTip.SetToolTip(this, "DSL Upload: max. " + GetTrafficString(m_lMaxUpValues, m_bShowAsBits)
                + "\r\n" + "DSL Download: max. " + GetTrafficString(m_lMaxDownValues, m_bShowAsBits)
                + "\r\n" + "Total Upload: " + GetTrafficString(m_lTotalBytesSent, false).Replace("/s", "")
                + "\r\n" + "Total Download: " + GetTrafficString(m_lTotalBytesReceived, false).Replace("/s", ""));
        }
        #endregion

        /// <summary>
        /// Disposes the designer components; the timer, tooltip and shared memory are released by
        /// Terminate, not here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: default size 156x172, a transparent BackColor that the constructor then
        /// replaces, and the Load handler that sizes the history lists.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Name = "FritzBoxTrafficMonitorControl";
            this.Size = new System.Drawing.Size(156, 172);
            this.Load += new System.EventHandler(this.FritzBoxTrafficMonitorControl_Load);
            this.ResumeLayout(false);
        }

    }
}
