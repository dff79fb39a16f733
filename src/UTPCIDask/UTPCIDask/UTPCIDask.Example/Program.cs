/*
 * Creates a PCI-DASK IO device through PCIDaskCreator and configures it from up to four
 * command-line arguments, with defaults for any that are missing. It then initiates the device
 * and, only on success, shows its setup form modally. The device is disposed before the creator.
 * The exit code is 0 on success and 1 on failure.
 */
using System;
using System.IO;
using DRAVALIN.CommonUtility;
using DRAVALIN.Device;

namespace DRAVALIN.Example
{
    /// <summary>
    /// 範例主程式: 只做 DRAVALIN 主程式載入此外掛的部分
    /// 參數: [卡片型號=PCI_7432] [IO_IN|IO_OUT|IO_IN_OUT] [IO 列表檔案=IOList.xml] [卡號=0]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            PCIDaskCreator aCreator = new PCIDaskCreator();
            UTIODevice aDevice = (UTIODevice)aCreator.CreateInstance();
            aDevice.Name = args.Length > 0 ? args[0] : "PCI_7432";
            // Enum.Parse is case-sensitive here and throws ArgumentException for any name that is
            // not an IOType member.
            aDevice.Type = args.Length > 1 ? (IOType)Enum.Parse(typeof(IOType), args[1]) : IOType.IO_IN_OUT;
            aDevice.FilePath = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IOList.xml");
            aDevice.CardNumber = args.Length > 3 ? Convert.ToInt32(args[3]) : 0;

            bool aRet = aDevice.Initiate();
            Console.WriteLine("Initiate: " + aRet);
            if (aRet)
            {
                iSetupForm aForm = aDevice.GetSetupForm();
                aForm.ShowDialog(null);
                ((IDisposable)aForm).Dispose();
            }
            aDevice.Dispose();
            aCreator.Dispose();
            return aRet ? 0 : 1;
        }
    }
}
