/*
 * Controls a digital I/O card through the DASK API. Lines are addressed by a flat index that
 * splits into port = index / 32 and line = index % 32. Initiate loads names from an XML IO list,
 * registers the card and starts a polling thread. Each read or write is copied into m_InputNode or
 * m_OutputNode through AnalyzeInput or AnalyzeOutput, and a changed input also raises OnIOChange.
 * ThreadProc wakes at least every 100 ms and, only while the DisplayIOForm from GetSetupForm is
 * visible, reads whole ports and passes the node array to OnAllChange. Dispose stops the thread,
 * writes zero to the output ports and releases the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Threading;
using DRAVALIN.CommonUtility;

using Ut = DRAVALIN.Diagnostics;

namespace DRAVALIN.Device
{
    public class UTPCIDask : UTIODevice
    {
        #region 常量定義

        private const string ELEMENT_IOLIST = "IOList";

        private const string ELEMENT_INPUT = "Input";

        private const string ELEMENT_OUTPUT = "Output";

        private const string ELEMENT_COUNT = "Count";

        private const string ELEMENT_IN = "In";

        private const string ELEMENT_OUT = "Out";

        private const string ELEMENT_NAME = "Name";

        private const string ELEMENT_ZHTWNAME = "zh-TWName";

        private const string ELEMENT_INDEX = "Index";
        #endregion
        #region 變量定義

        /// <summary>
        /// The DASK card-type code, looked up by device Name in Initiate.
        /// </summary>
        private ushort m_CardType;
        /// <summary>
        /// The card handle returned by Register_Card, which every DASK call uses.
        /// </summary>
        private ushort m_CardNum;
        /// <summary>
        /// Input and output counts come from the Count attributes of the XML file and set the size
        /// of the node arrays.
        /// </summary>
        private int m_DICount;
        private int m_DOCount;
        private int SinglePortNum;
        /// <summary>
        /// Set by Dispose. ThreadProc checks it after every wait and exits when it is true.
        /// </summary>
        private bool m_IsTerminate;
        private Thread m_ReadThread;
        /// <summary>
        /// Auto-reset event. The thread waits on it with a 100 ms timeout, so the Set call in
        /// Dispose wakes it at once instead of after the timeout.
        /// </summary>
        private EventWaitHandle m_ReadWaitHandle;

        /// <summary>
        /// Form whose visibility decides whether ThreadProc polls at all.
        /// </summary>
        private DisplayIOForm m_IOForm;
        #endregion

        #region 解構子
        /// <summary>
        /// 建構子
        /// </summary>
        public UTPCIDask()
        {
            // The card values stay zero until Initiate registers the card.
            m_CardType = 0;
            m_CardNum = 0;
            SinglePortNum = 32;
            m_IsTerminate = false;
            m_ReadWaitHandle = null;
            m_ReadThread = null;

        }
        public override void Dispose()
        {
            // The flag is set before the event is signalled, so a thread woken by Set sees the
            // flag and returns.
            m_IsTerminate = true;
            if (m_ReadWaitHandle != null)
            {
                m_ReadWaitHandle.Set();
            }
            m_ReadWaitHandle = null;
            if (m_ReadThread != null)
            {
                m_ReadThread.Abort();
                m_ReadThread.Join();
            }
            m_ReadThread = null;
            if (Active)
            {
                if (m_Type == IOType.IO_IN_OUT || m_Type == IOType.IO_OUT)
                {
                    // The port count rounds up. For example, 40 outputs give (40 + 31) / 32 = 2
                    // ports, and a whole-port value of 0 is written to each.
                    int PortCount = (m_OutputNode.Length + SinglePortNum - 1) / SinglePortNum;
                    for (ushort i = 0; i < PortCount; i++)
                    {
                        Output(i, 0);
                    }
                }

                short aRet = 0;
                try
                {
                    // A negative return from Release_Card is logged. In both cases the device is
                    // then marked inactive.
                    aRet = DASK.Release_Card(m_CardNum);
                    if (aRet < 0)
                    {
                        Ut.UtLogHandler.Instance().HandleError(new Ut.UtException("Release error. error code:" + aRet), null);
                    }

                }
                catch (Exception error)
                {
                    Ut.UtLogHandler.Instance().HandleError(new Ut.UtException(error.GetBaseException().ToString() + aRet), null);
                }
                Active = false;
            }
        }
        ~UTPCIDask()
        {
            // The finalizer runs the same shutdown as an explicit Dispose.
            this.Dispose();
        }
        #endregion

        #region 方法

        public override bool Initiate()
        {
            // The base setup and the loading of the IO file must both succeed before the card is
            // touched.
            bool aRet = base.Initiate();
            aRet &= LoadIOFromFile(m_FilePath);

            if (aRet)
            {
                // Name must match a field of DASK whose value is the card-type code.
                m_CardType = Convert.ToUInt16(typeof(DASK).GetField(this.Name).GetValue(new DASK()));
                // A non-negative result is the card handle. A negative result leaves the device
                // inactive and starts no polling thread.
                short nbReturn = DASK.Register_Card(m_CardType, (ushort)m_CardNumber);
                if (nbReturn >= 0)
                {
                    m_CardNum = (ushort)nbReturn;
                    m_ReadWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
                    m_ReadThread = new Thread(ThreadProc);
                    m_ReadThread.Start();
                }
                else { Active = false; aRet = false; }
            }
            Active = aRet;

            return aRet;
        }

        /// <summary>
        /// Each call disposes the previous form and builds a new one. The form shows inputs when
        /// the type includes input, and outputs otherwise.
        /// </summary>
        public override iSetupForm GetSetupForm()
        {
            if (m_IOForm != null)
            {
                m_IOForm.Dispose();
            }
            m_IOForm = null;
            if (m_IOForm == null)
            {
                m_IOForm = new DisplayIOForm(Name);
                m_IOForm.SetDevice(this, m_Type == IOType.IO_IN_OUT || m_Type == IOType.IO_IN);
            }
            return m_IOForm;
        }

        public override bool Input(int aIndex)
        {
            bool aRet = false;
            // Returns false without touching the card when there are no input nodes or the index
            // is out of range.
            if (m_InputNode != null && aIndex < m_InputNode.Length && aIndex != -1)
            {
                aRet = this.Input(aIndex / SinglePortNum, aIndex % SinglePortNum);
                m_InputNode[aIndex].Status = aRet;
            }
            return aRet;
        }

        /// <summary>
        /// Reads a whole 32-bit port and updates the 32 nodes starting at address × 32. The return
        /// code of DI_ReadPort is not checked.
        /// </summary>
        public override UInt32 Input(ushort aAddress)
        {
            uint aValue = 0;
            if (m_CardNum >= 0)
            {
                DASK.DI_ReadPort(m_CardNum, aAddress, out aValue);
                AnalyzeInput(aAddress, aValue);
            }
            return aValue;
        }
        public override bool Input(int aPort, int aLine)
        {
            ushort Value = 0;
            bool aRet = false;
            if (m_CardNum >= 0)
            {
                DASK.DI_ReadLine(m_CardNum, (ushort)aPort, (ushort)aLine, out Value);
                aRet = Convert.ToBoolean(Value);
                AnalyzeInput(aPort * SinglePortNum + aLine, aRet);
            }
            return aRet;
        }

        public override void Output(int aIndex, bool aState)
        {
            // Splits the flat index and writes 1 or 0 to that single line.
            if (m_OutputNode != null && aIndex < m_OutputNode.Length && aIndex != -1)
            {
                Output(aIndex / SinglePortNum, aIndex % SinglePortNum, aState ? 1 : 0);
            }
        }
        /// <summary>
        /// 輸出
        /// </summary>
        /// <param name="aAddress">位址</param>
        /// <param name="aValue">值</param>
        public override void Output(ushort aAddress, UInt32 aValue)
        {
            if (m_CardNum >= 0)
            {
                // Writes all 32 lines of the port at once, then records every bit in the output
                // nodes.
                DASK.DO_WritePort(m_CardNum, aAddress, aValue);
                AnalyzeOutput(aAddress, aValue);
            }
        }

        public override void Output(int aPort, int aLine, int aValue)
        {
            if (m_CardNum >= 0)
            {
                DASK.DO_WriteLine(m_CardNum, (ushort)aPort, (ushort)aLine, (ushort)aValue);
                AnalyzeOutput(aPort * SinglePortNum + aLine, Convert.ToBoolean(aValue));
            }
        }
        /// <summary>
        /// 讀取輸出
        /// </summary>
        public override void ReadOutput(ushort aAddress)
        {
            if (m_CardNum >= 0)
            {
                UInt32 Value = 0;
                // Reads the port's current output state back from the card and stores it in the
                // output nodes.
                DASK.DO_ReadPort(m_CardNum, aAddress, out Value);
                AnalyzeOutput(aAddress, Value);
            }
        }

        public override void ReadOutput(int aPort, int aLine)
        {
            if (m_CardNum >= 0)
            {
                ushort Value = 0;
                DASK.DO_ReadLine(m_CardNum, (ushort)aPort, (ushort)aLine, out Value);
                AnalyzeOutput(aPort * SinglePortNum + aLine, Convert.ToBoolean(Value));
            }
        }

        public override void ReadOutput(int aIndex)
        {
            // Same range check as Output, followed by a single-line read-back.
            if (m_OutputNode != null && aIndex < m_OutputNode.Length && aIndex != -1)
            {
                ReadOutput(aIndex / SinglePortNum, aIndex % SinglePortNum);
            }
        }
        /// <summary>
        ///  輸出重置
        /// </summary>
        public override void IOReset()
        {
            // Turns off each output, one line at a time, from index 0 to m_DOCount - 1.
            for (int i = 0; i < m_DOCount; i++)
            {
                Output(i, false);
            }
        }
        /// <summary>
        /// 讀檔
        /// </summary>
        public override bool LoadIOFromFile(string FileName)
        {
            bool bRet = false;
            try
            {
                XElement Element;
                int nIndex = 0;

                if (m_Type == IOType.IO_IN_OUT || m_Type == IOType.IO_IN)
                {
                    Element = LoadDocument(FileName).Root.Element(ELEMENT_INPUT);

                    m_DICount = Convert.ToInt32(Element.Attribute(ELEMENT_COUNT).Value);
                    if (m_InputNode != null)
                    {
                        Array.Clear(m_InputNode, 0, m_InputNode.Length);
                    }
                    m_InputNode = null;
                    if (m_InputNode == null)
                    {
                        // The array is sized from Count, not from the number of children. Nodes
                        // with no matching entry keep their default values.
                        m_InputNode = new DRAVALIN.Device.IONode[m_DICount];
                    }

                    IEnumerable<XElement> In = Element.Elements(ELEMENT_IN);

                    foreach (XElement item in In)
                    {
                        nIndex = Convert.ToInt32(item.Attribute(ELEMENT_INDEX).Value);

                        // An entry whose Index is outside 0..Count-1 is skipped.
                        if (nIndex > -1 && nIndex < m_DICount)
                        {
                            m_InputNode[nIndex].Name = item.Attribute(ELEMENT_NAME).Value;
                            m_InputNode[nIndex].zhTwName = item.Attribute(ELEMENT_ZHTWNAME).Value;
                        }
                    }
                }

                if (m_Type == IOType.IO_IN_OUT || m_Type == IOType.IO_OUT)
                {
                    Element = LoadDocument(FileName).Root.Element(ELEMENT_OUTPUT);
                    m_DOCount = Convert.ToInt32(Element.Attribute(ELEMENT_COUNT).Value);
                    if (m_OutputNode != null)
                    {
                        Array.Clear(m_OutputNode, 0, m_OutputNode.Length);
                    }
                    m_OutputNode = null;
                    if (m_OutputNode == null)
                    {
                        m_OutputNode = new DRAVALIN.Device.IONode[m_DOCount];
                    }

                    IEnumerable<XElement> Out = Element.Elements(ELEMENT_OUT);
                    foreach (XElement item in Out)
                    {
                        nIndex = Convert.ToInt32(item.Attribute(ELEMENT_INDEX).Value);
                        if (nIndex > -1 && nIndex < m_DOCount)
                        {
                            m_OutputNode[nIndex].Name = item.Attribute(ELEMENT_NAME).Value;
                            m_OutputNode[nIndex].zhTwName = item.Attribute(ELEMENT_ZHTWNAME).Value;
                        }
                    }
                }

                bRet = true;

            }
            catch (Exception e)
            {
                Ut.UtLogHandler.Instance().HandleLog(Ut.LOG_TYPE.WARNING, new Ut.UtException(e.GetBaseException().ToString()), null);
            }

            return bRet;

        }

        /// <summary>
        /// Returns the position of the first node with that name, or -1 if there is none.
        /// </summary>
        public int GetIOIndex(bool bIn, string aName)
        {
            return Array.FindIndex(bIn ? m_InputNode : m_OutputNode, i => i.Name == aName);
        }
        #region 私有方法

        private static XDocument LoadDocument(string FileName)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // With DTDs prohibited and no resolver, the document cannot pull in external entities.
            // A DOCTYPE makes XmlReader throw, and LoadIOFromFile logs that as a failure.
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(FileName, settings))
            {
                return XDocument.Load(reader);
            }
        }

        private void ThreadProc()
        {
            int PortCount = 0;
            while (!m_IsTerminate)
            {
                // Returns early when Dispose signals the event, and otherwise after 100 ms. The
                // flag is checked again straight away.
                this.m_ReadWaitHandle.WaitOne(100);
                if (m_IsTerminate) { return; }
                // Polling is skipped while no form exists or the form is hidden.
                if (m_IOForm != null && m_IOForm.Visible)
                {
                    if (m_Type == IOType.IO_IN_OUT || m_Type == IOType.IO_IN)
                    {
                        // Ports are counted rounding up, the same way as in Dispose. For example,
                        // 16 inputs need one port.
                        PortCount = (m_DICount + SinglePortNum - 1) / SinglePortNum;
                        for (int i = 0; i < PortCount; i++)
                        {
                            UInt32 Value = Input((ushort)i);
                            AnalyzeInput(i, Value);
                        }

                        if (m_DelegateOnIOAllChange != null)
                        {
                            m_DelegateOnIOAllChange(m_InputNode);
                        }
                    }
                    else
                    {
                        // Types without input read back output ports instead.
                        PortCount = (m_DOCount + SinglePortNum - 1) / SinglePortNum;
                        for (int i = 0; i < PortCount; i++)
                        {
                            ReadOutput((ushort)i);
                        }

                        if (m_DelegateOnIOAllChange != null)
                        {
                            m_DelegateOnIOAllChange(m_OutputNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bit i of the port value becomes node baseIndex + i. For example, port 1 with value 5
        /// sets nodes 32 and 34 to true and nodes 33 and 35 to 63 to false.
        /// </summary>
        private void AnalyzeInput(int aAddress, uint aValue)
        {
            int baseIndex = SinglePortNum * aAddress;
            for (int i = 0; i < SinglePortNum; i++)
            {
                this.AnalyzeInput(baseIndex + i, Convert.ToBoolean(aValue & (1 << i)));
            }
        }

        private void AnalyzeInput(int Index, bool Status)
        {
            // Indices past the end of the array are ignored. A node is changed, and OnIOChange
            // raised, only when its status actually differs.
            if (m_InputNode != null && Index < m_InputNode.Length && Status != m_InputNode[Index].Status)
            {
                m_InputNode[Index].Status = Status;

                if (m_DelegateOnIOChange != null)
                {
                    m_DelegateOnIOChange(Index, Status);
                }
            }
        }

        private void AnalyzeOutput(int aAddress, uint aValue)
        {
            int baseIndex = SinglePortNum * aAddress;
            for (int i = 0; i < SinglePortNum; i++)
            {
                this.AnalyzeOutput(baseIndex + i, Convert.ToBoolean(aValue & (1 << i)));
            }
        }

        private void AnalyzeOutput(int Index, bool Status)
        {
            // Output status is stored every time and raises no per-line callback.
            if (m_OutputNode != null && Index < m_OutputNode.Length)
            {
                m_OutputNode[Index].Status = Status;
            }
        }
        #endregion
        #endregion
    }

}
