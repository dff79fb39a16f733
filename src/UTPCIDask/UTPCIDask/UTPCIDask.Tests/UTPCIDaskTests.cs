/*
 * Tests the PCI_7432 IO device against the DASK class, whose static registration and output word
 * persist from one test to the next. Each test builds a device through PCIDaskCreator, initiates
 * it with an IO list from the output directory, then drives and checks its points. It disposes the
 * device so the card is free for the next test. Helpers capture standard error, raise label clicks
 * and pump messages while the setup form refreshes its labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DRAVALIN.CommonUtility;
using DRAVALIN.Device;
using Xunit;

namespace DRAVALIN.Device.Tests
{
    // one class: the tests share the simulated PCI_7432 board, so they run one at a time
    public class UTPCIDaskTests
    {
        /// <summary>
        /// Configures the device as the host program does but leaves it uninitiated. The cast
        /// throws if the creator returns another UTBaseDevice type. DASK.Register_Card accepts only
        /// card number 0.
        /// </summary>
        private static UTPCIDask Create(IOType aType, string aFile = "IOList.xml", int aCardNumber = 0)
        {
            UTIODevice aDevice = (UTIODevice)new PCIDaskCreator().CreateInstance();
            aDevice.Name = "PCI_7432";
            aDevice.Type = aType;
            aDevice.FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, aFile);
            aDevice.CardNumber = aCardNumber;
            return (UTPCIDask)aDevice;
        }

        private static UTPCIDask Initiated(IOType aType, string aFile = "IOList.xml")
        {
            UTPCIDask aDevice = Create(aType, aFile);
            Assert.True(aDevice.Initiate());
            return aDevice;
        }

        // the shipped IO list with 16 points, only part of a 32-line port
        private static string SixteenPointList()
        {
            string aFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IOList16.xml");
            // Writes a copy of the shipped list with every Count="32" changed to 16, overwriting
            // the copy on each call.
            File.WriteAllText(aFile, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IOList.xml")).Replace("Count=\"32\"", "Count=\"16\""));
            return aFile;
        }

        private static string StandardError(Action aAction)
        {
            TextWriter aOriginal = Console.Error;
            StringWriter aError = new StringWriter();
            Console.SetError(aError);
            // The finally restores the original writer even when the action throws. UtLogHandler
            // reads Console.Error on every write, so its lines land in aError.
            try { aAction(); }
            finally { Console.SetError(aOriginal); }
            return aError.ToString();
        }

        private static void Click(Label aLabel)
        {
            // OnClick is protected, so reflection calls it to run the Click handlers without a
            // visible window or mouse input.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(aLabel, new object[] { EventArgs.Empty });
        }

        // the read thread refreshes the labels every 100 ms
        private static void WaitForRed(Label aLabel)
        {
            Stopwatch aWatch = Stopwatch.StartNew();
            while (aLabel.BackColor != Color.Red && aWatch.ElapsedMilliseconds < 3000)
            {
                // Runs whatever is queued for this thread. After 3000 ms the loop gives up, and
                // the caller's assertion fails instead of the test hanging.
                Application.DoEvents();
            }
        }

        [Fact]
        public void CreatorMakesDeviceThatLoadsIOListAndRegistersCard()
        {
            using (UTPCIDask aDevice = Initiated(IOType.IO_IN_OUT))
            {
                Assert.True(aDevice.Active);
                Assert.Equal(32, aDevice.InputNode.Length);
                Assert.Equal(32, aDevice.OutputNode.Length);
                Assert.Equal("StartButton", aDevice.InputNode[0].Name);
                Assert.Equal("蜂鳴器", aDevice.OutputNode[3].zhTwName);
                // the card is taken until the device is disposed
                using (UTPCIDask aSecond = Create(IOType.IO_IN_OUT))
                {
                    // DASK.Register_Card refuses a card type that is already registered, so this
                    // fails while the first device holds the card.
                    Assert.False(aSecond.Initiate());
                }
            }
        }

        [Fact]
        public void InitiateFailsAndLogsOnMissingFileOrRefusedCard()
        {
            string aLog = StandardError(() =>
            {
                using (UTPCIDask aDevice = Create(IOType.IO_IN_OUT, "Missing.xml"))
                {
                    Assert.False(aDevice.Initiate());
                }
            });
            // HandleLog writes the type name, a colon and the message, so this expects a WARNING
            // whose message begins with the exception type.
            Assert.StartsWith("WARNING: System.IO.FileNotFoundException", aLog);

            using (UTPCIDask aDevice = Create(IOType.IO_IN_OUT, "IOList.xml", 1))
            {
                // DASK.Register_Card refuses every card number except 0.
                Assert.False(aDevice.Initiate());
                Assert.False(aDevice.Active);
            }
        }

        [Fact]
        public void InputsFollowTheCardAndRaiseOnIOChange()
        {
            using (UTPCIDask aDevice = Initiated(IOType.IO_IN_OUT))
            {
                List<int> aChanged = new List<int>();
                aDevice.OnIOChange = (aIndex, aStatus) => aChanged.Add(aIndex);
                // the simulated board wires each output back to the input of the same index
                aDevice.Output((ushort)0, 0x0Bu);

                Assert.True(aDevice.Input(1));
                Assert.True(aDevice.Input(0, 3));
                Assert.False(aDevice.Input(0, 2));
                Assert.Equal(0x0Bu, aDevice.Input((ushort)0));
                Assert.True(aDevice.InputNode[0].Status);
                Assert.Equal(new[] { 1, 3, 0 }, aChanged);
            }
        }

        [Fact]
        public void OutputsByIndexPortWordAndLineUpdateOutputNode()
        {
            using (UTPCIDask aDevice = Initiated(IOType.IO_OUT))
            {
                aDevice.Output(1, true);
                aDevice.Output(0, 2, 1);
                Assert.Equal(new[] { false, true, true, false }, aDevice.OutputNode.Take(4).Select(n => n.Status));

                aDevice.Output((ushort)0, 0x80000001u);
                Assert.Equal(new[] { 0, 31 }, Enumerable.Range(0, 32).Where(i => aDevice.OutputNode[i].Status));
            }
        }

        [Fact]
        public void ReadOutputTakesTheCardsOutputsIntoOutputNode()
        {
            using (UTPCIDask aDevice = Initiated(IOType.IO_OUT))
            {
                aDevice.Output((ushort)0, 0x30u);
                aDevice.OutputNode[4].Status = false;
                aDevice.OutputNode[5].Status = false;

                aDevice.ReadOutput(4);
                Assert.True(aDevice.OutputNode[4].Status);
                Assert.False(aDevice.OutputNode[5].Status);
                aDevice.ReadOutput((ushort)0);
                Assert.True(aDevice.OutputNode[5].Status);
            }
        }

        [Fact]
        public void IOResetSwitchesEveryOutputOff()
        {
            using (UTPCIDask aDevice = Initiated(IOType.IO_IN_OUT))
            {
                aDevice.Output((ushort)0, 0xFFFFFFFFu);
                aDevice.IOReset();
                Assert.DoesNotContain(aDevice.OutputNode, n => n.Status);
                // The input word reads 0 because DASK's DI reads return the output word that
                // IOReset cleared.
                Assert.Equal(0u, aDevice.Input((ushort)0));
            }
        }

        [Fact]
        public void GetIOIndexFindsALineByName()
        {
            using (UTPCIDask aDevice = Initiated(IOType.IO_IN_OUT))
            {
                Assert.Equal(2, aDevice.GetIOIndex(true, "DoorClosed"));
                Assert.Equal(3, aDevice.GetIOIndex(false, "Buzzer"));
                // true searches the inputs and false the outputs. Buzzer is only an output, so the
                // input search returns -1.
                Assert.Equal(-1, aDevice.GetIOIndex(true, "Buzzer"));
            }
        }

        [Fact]
        public void SetupFormShowsLinesAndClickingAnOutputSwitchesIt()
        {
            using (UTPCIDask aDevice = Initiated(IOType.IO_OUT))
            using (Form aForm = (Form)aDevice.GetSetupForm())
            using (Panel aPanel = new Panel())
            {
                iSetupForm aSetupForm = (iSetupForm)aForm;
                aSetupForm.Show(null);
                Label aLock = (Label)aForm.Controls.Find("labelDoorLock", true).Single();
                Assert.Equal("2-門鎖", aLock.Text);
                Assert.Equal(32, aLock.Parent.Controls.Count);

                // Each click toggles output 2 and recolours the label: red when on, blue when off.
                Click(aLock);
                Assert.True(aDevice.OutputNode[2].Status);
                Assert.Equal(Color.Red, aLock.BackColor);
                Click(aLock);
                Assert.False(aDevice.OutputNode[2].Status);
                Assert.Equal(Color.Blue, aLock.BackColor);

                // the read thread refreshes the labels while the form is shown
                Label aBuzzer = (Label)aForm.Controls.Find("labelBuzzer", true).Single();
                aDevice.Output(3, true);
                // Output 3 is set without touching the form, so the label turns red only when the
                // form reads it back.
                WaitForRed(aBuzzer);
                Assert.Equal(Color.Red, aBuzzer.BackColor);
                aSetupForm.Hide();

                aSetupForm.Attach(aPanel, DockStyle.Fill);
                Assert.Same(aPanel, aForm.Parent);
                aSetupForm.Detach();
                Assert.Null(aForm.Parent);
                aSetupForm.Hide();
            }

            // a partly used port is polled too: the inputs follow the outputs wired to them
            using (UTPCIDask aDevice = Initiated(IOType.IO_IN_OUT, SixteenPointList()))
            using (Form aForm = (Form)aDevice.GetSetupForm())
            {
                ((iSetupForm)aForm).Show(null);
                Label aStop = (Label)aForm.Controls.Find("labelEmergencyStop", true).Single();
                aDevice.Output(3, true);
                WaitForRed(aStop);
                Assert.Equal(Color.Red, aStop.BackColor);
            }
        }

        [Fact]
        public void DisposeWritesOutputsOffAndReleasesTheCard()
        {
            UTPCIDask aDevice = Initiated(IOType.IO_OUT);
            aDevice.Output(0, true);
            string aLog = StandardError(() =>
            {
                aDevice.Dispose();
                aDevice.Dispose(); // as ~UTPCIDask does again
            });
            Assert.Equal("", aLog);
            Assert.False(aDevice.Active);

            // This device can initiate only if Dispose released the card. DASK keeps the output
            // word after release, so reading port 0 shows whether Dispose wrote the outputs off
            // first.
            using (UTPCIDask aSecond = Initiated(IOType.IO_OUT))
            {
                aSecond.ReadOutput((ushort)0);
                Assert.DoesNotContain(aSecond.OutputNode, n => n.Status);
            }

            // also when the outputs fill only part of a port
            aDevice = Initiated(IOType.IO_OUT, SixteenPointList());
            aDevice.Output(0, true);
            aDevice.Dispose();
            using (UTPCIDask aSecond = Initiated(IOType.IO_OUT))
            {
                aSecond.ReadOutput((ushort)0);
                Assert.DoesNotContain(aSecond.OutputNode, n => n.Status);
            }
        }
    }
}
