/*
 * Declares the IO device contract. Its properties are the direction type, the IO list file, the
 * card number, the input and output point arrays, and two change callbacks. Points are addressed
 * three ways: by point index (int), by whole 32-bit port word (ushort address), or by port and
 * line.
 */
using System;

namespace DRAVALIN.Device
{
    public enum IOType
    {
        IO_IN,
        IO_OUT,
        IO_IN_OUT
    }

    /// <summary>
    /// IONode is a struct, so setting Status through an array element changes the stored node.
    /// Copying a node into a local and changing it does not.
    /// </summary>
    public struct IONode
    {
        public string Name;
        public string zhTwName;
        public bool Status;
    }

    public abstract class UTIODevice : UTBaseDevice
    {
        #region 變數

        protected IOType m_Type;
        protected string m_FilePath;
        protected int m_CardNumber;
        protected IONode[] m_InputNode;
        protected IONode[] m_OutputNode;
        protected Action<int, bool> m_DelegateOnIOChange;
        protected Action<IONode[]> m_DelegateOnIOAllChange;

        #endregion

        #region 屬性

        public IOType Type { get { return m_Type; } set { m_Type = value; } }

        /// <summary>
        /// IO 列表檔案 (XML)
        /// </summary>
        public string FilePath { get { return m_FilePath; } set { m_FilePath = value; } }

        public int CardNumber { get { return m_CardNumber; } set { m_CardNumber = value; } }

        public IONode[] InputNode { get { return m_InputNode; } }

        public IONode[] OutputNode { get { return m_OutputNode; } }

        /// <summary>
        /// 單一輸入變化 (index, status)
        /// </summary>
        public Action<int, bool> OnIOChange { get { return m_DelegateOnIOChange; } set { m_DelegateOnIOChange = value; } }

        /// <summary>
        /// 全部輸入或輸出更新
        /// </summary>
        public Action<IONode[]> OnAllChange { get { return m_DelegateOnIOAllChange; } set { m_DelegateOnIOAllChange = value; } }

        #endregion

        #region 方法

        public abstract bool Input(int aIndex);

        /// <summary>
        /// The overload is chosen by argument type. A literal 0 binds to the int index overloads,
        /// so a port address needs a ushort cast.
        /// </summary>
        public abstract UInt32 Input(ushort aAddress);

        public abstract bool Input(int aPort, int aLine);

        public abstract void Output(int aIndex, bool aState);

        public abstract void Output(ushort aAddress, UInt32 aValue);

        public abstract void Output(int aPort, int aLine, int aValue);

        public abstract void ReadOutput(ushort aAddress);

        public abstract void ReadOutput(int aPort, int aLine);

        public abstract void ReadOutput(int aIndex);

        public abstract void IOReset();

        public abstract bool LoadIOFromFile(string FileName);

        #endregion
    }
}
