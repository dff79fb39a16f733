/*
 * Shows one device's digital inputs or outputs as a grid of labels, blue for off and red for on,
 * and lets the user switch an output by clicking its label. SetDevice binds the device, CreateUI
 * builds one label per node, and then GetIOAllChange is hooked to the device's OnAllChange so that
 * the device's polling thread can recolour labels through BeginInvoke. Each label's Tag keeps the
 * last status drawn, so a label is only repainted when its status changes. ClearUp, which Dispose
 * also runs, unhooks the device callbacks and disposes the labels. Attach and Detach move the form
 * between being embedded in a parent control and being a separate window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DRAVALIN.CommonUtility;


using Ut = DRAVALIN.Diagnostics;

namespace DRAVALIN.Device
{
    public class DisplayIOForm : Form, iSetupForm
    {
        #region 初始化Property

        #region Component

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox groupBoxIO;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanelIO;

        #endregion
        #endregion

        #region 變數

        /// <summary>
        /// Device whose nodes are shown. It stays null until SetDevice gets a UTPCIDask, and
        /// ClearUp sets it back to null.
        /// </summary>
        private UTIODevice m_IO;
        /// <summary>
        /// Label i stands for node i of the device's input or output array. Its Tag holds the bool
        /// status last drawn, and starts as false to match the blue colour.
        /// </summary>
        private Label[] m_DIOLabel;

        #endregion

        #region 解構子

        /// <summary>
        /// ClearUp runs whatever the value of disposing, so the device's callbacks are detached
        /// from this form once it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            ClearUp();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion 解構子

        #region Windows 窗體設計工具產生的程式碼

        /// <summary>
        /// 此為表單初始化
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBoxIO = new System.Windows.Forms.GroupBox();
            this.flowLayoutPanelIO = new System.Windows.Forms.FlowLayoutPanel();
            this.groupBoxIO.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxIO
            // 
            this.groupBoxIO.Controls.Add(this.flowLayoutPanelIO);
            this.groupBoxIO.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBoxIO.Location = new System.Drawing.Point(0, 0);
            this.groupBoxIO.Name = "groupBoxIO";
            this.groupBoxIO.Size = new System.Drawing.Size(839, 542);
            this.groupBoxIO.TabIndex = 0;
            this.groupBoxIO.TabStop = false;
            // 
            // flowLayoutPanelIO
            // 
            this.flowLayoutPanelIO.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.flowLayoutPanelIO.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanelIO.Location = new System.Drawing.Point(3, 26);
            this.flowLayoutPanelIO.Margin = new System.Windows.Forms.Padding(5);
            this.flowLayoutPanelIO.Name = "flowLayoutPanelIO";
            this.flowLayoutPanelIO.Size = new System.Drawing.Size(833, 513);
            this.flowLayoutPanelIO.TabIndex = 0;
            // 
            // DisplayIOForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(839, 542);
            this.Controls.Add(this.groupBoxIO);
            this.Font = new System.Drawing.Font("Consolas", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "DisplayIOForm";
            this.Text = "DisplayIOForm";
            this.groupBoxIO.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        #region 函式

        /// <summary>
        /// sName is only the group box caption until SetDevice replaces it with the device name.
        /// </summary>
        public DisplayIOForm(string sName)
        {

            InitializeComponent();

            // Double buffering limits flicker while many labels recolour on each poll.
            this.DoubleBuffered = true;
            m_IO = null;
            groupBoxIO.Text = sName;
        }

        /// <summary>
        /// 清除內存
        /// </summary>
        public void ClearUp()
        {
            // Each label's MouseEnter handler is removed before the label is disposed. Both the
            // label block and the device block check for null first, so ClearUp can be called
            // again without harm.
            flowLayoutPanelIO.SuspendLayout();

            if (m_DIOLabel != null)
            {
                foreach (Label label in m_DIOLabel)
                {
                    label.MouseEnter -= DIOLabel_MouseEnter;
                    label.Dispose();
                }
                Array.Clear(m_DIOLabel, 0, m_DIOLabel.Length);
            }
            m_DIOLabel = null;
            flowLayoutPanelIO.Controls.Clear();

            flowLayoutPanelIO.ResumeLayout();

            if (m_IO != null)
            {
                // With both callbacks set to null, a later poll of the device no longer posts work
                // to this form.
                m_IO.OnIOChange = null;
                m_IO.OnAllChange = null;
            }
            m_IO = null;
        }

        public void SetDevice(UTIODevice aDevice, bool bIn)
        {
            // The cast means that any UTIODevice other than a UTPCIDask leaves m_IO null, and then
            // no UI is built. bIn chooses whether input or output nodes are shown.
            m_IO = aDevice as UTPCIDask;
            if (m_IO != null)
            {
                groupBoxIO.Text = m_IO.Name;
                CreateUI(bIn);
                // The callback is hooked only after CreateUI, so labels exist before the first
                // update indexes into m_DIOLabel.
                m_IO.OnAllChange = this.GetIOAllChange;
            }
        }

        /// <summary>
        /// 顯示自訂表單
        /// </summary>
        public virtual void Attach(IWin32Window aParent, DockStyle Style)
        {
            if (aParent != null)
            {
                Control Parent = aParent as Control;
                if (Parent != null && this != null)
                {
                    // A form must stop being top-level before WinForms will add it to another
                    // control's Controls collection.
                    this.TopLevel = false;
                    this.Parent = Parent;
                    Parent.Controls.Add(this);
                    this.Dock = Style;
                    this.FormBorderStyle = FormBorderStyle.None;
                    this.Show();
                }
            }
        }
        /// <summary>
        /// 隱藏自訂表單
        /// </summary>
        public virtual void Detach()
        {
            // Turns the form back into a sizable window with no parent and no docking.
            if (this != null && this.Parent != null)
            {
                this.Parent.Controls.Remove(this);
                this.Parent = null;
                this.TopLevel = true;
                this.Dock = DockStyle.None;
                this.FormBorderStyle = FormBorderStyle.Sizable;
            }
        }
        /// <summary>
        /// 創建輸出入IO畫面
        /// </summary>
        public void CreateUI(bool bIn)
        {
            // If the chosen node array is null or empty, nothing is rebuilt and the existing
            // labels stay.
            IONode[] Nodes = bIn ? m_IO.InputNode : m_IO.OutputNode;

            if (Nodes != null && Nodes.Length > 0)
            {
                flowLayoutPanelIO.SuspendLayout();

                if (m_DIOLabel != null)
                {
                    Array.Clear(m_DIOLabel, 0, m_DIOLabel.Length);
                }
                m_DIOLabel = null;
                if (m_DIOLabel == null)
                {
                    m_DIOLabel = new Label[Nodes.Length];
                }

                for (int i = 0; i < Nodes.Length; i++)
                {
                    // Label text combines the position and the localized name; for example, node 3
                    // shows "3-" followed by its zhTwName.
                    m_DIOLabel[i] = new Label
                    {
                        Name = "label" + Nodes[i].Name,
                        Text = i.ToString() + "-" + Nodes[i].zhTwName,
                        Size = new System.Drawing.Size(200, 30),
                        BackColor = Color.Blue,
                        BorderStyle = BorderStyle.FixedSingle,
                        TextAlign = ContentAlignment.MiddleCenter,
                    };

                    m_DIOLabel[i].MouseEnter += DIOLabel_MouseEnter;

                    // Input labels only display state. Output labels store their index in
                    // AccessibleDescription and get a click handler, so a click can turn them on
                    // or off.
                    if (bIn)
                    {
                        m_DIOLabel[i].Tag = false;
                    }
                    else
                    {
                        m_DIOLabel[i].Tag = false;
                        m_DIOLabel[i].AccessibleDescription = i.ToString();
                        m_DIOLabel[i].Click += LabelIO_Click;
                    }

                    flowLayoutPanelIO.Controls.Add(m_DIOLabel[i]);
                }

                flowLayoutPanelIO.ResumeLayout();
            }
        }

        /// <summary>
        /// Moves focus to the panel whenever the pointer enters any label.
        /// </summary>
        private void DIOLabel_MouseEnter(object sender, EventArgs e)
        {
            flowLayoutPanelIO.Focus();
        }

        private void GetIOChange(int aIndex, bool aStatus)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke posts the update to the UI thread and does not block the calling
                // thread.
                this.BeginInvoke(new Action(() =>
                {
                    if (this.Visible && ((bool)m_DIOLabel[aIndex].Tag != aStatus))
                    {
                        m_DIOLabel[aIndex].BackColor = aStatus ? Color.Red : Color.Blue;
                        m_DIOLabel[aIndex].Tag = aStatus;
                    }
                }));
            }
            else
            {
                if (this.Visible && ((bool)m_DIOLabel[aIndex].Tag != aStatus))
                {
                    m_DIOLabel[aIndex].BackColor = aStatus ? Color.Red : Color.Blue;
                    m_DIOLabel[aIndex].Tag = aStatus;
                }
            }
        }
        /// <summary>
        /// Receives the whole node array, usually from the device's polling thread. Node i is
        /// compared with label i's Tag. For example, if node 5 reports true while its Tag is false,
        /// label 5 turns red and its Tag becomes true. The next poll with the same status leaves it
        /// alone.
        /// </summary>
        private void GetIOAllChange(IONode[] Nodes)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() =>
                {
                    if (this.Visible && Nodes != null)
                    {
                        // Layout is suspended so a pass that recolours many labels is applied in
                        // one go.
                        flowLayoutPanelIO.SuspendLayout();
                        for (int i = 0; i < Nodes.Length; i++)
                        {
                            if (Nodes[i].Status != (bool)m_DIOLabel[i].Tag)
                            {
                                m_DIOLabel[i].BackColor = Nodes[i].Status ? Color.Red : Color.Blue;
                                m_DIOLabel[i].Tag = Nodes[i].Status;
                            }
                        }
                        flowLayoutPanelIO.ResumeLayout();
                    }
                }));
            }
            else
            {
                // This branch runs when the caller is already on the UI thread, so labels are
                // updated directly.
                if (this.Visible)
                {
                    for (int i = 0; i < Nodes.Length; i++)
                    {
                        if (Nodes[i].Status != (bool)m_DIOLabel[i].Tag)
                        {
                            m_DIOLabel[i].BackColor = Nodes[i].Status ? Color.Red : Color.Blue;
                            m_DIOLabel[i].Tag = Nodes[i].Status;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The new state is decided by the current colour: a blue label writes true to the output
        /// and turns red, and a red one writes false and turns blue. Tag is not changed here; the
        /// next GetIOAllChange pass sees the node status differ from Tag and updates it.
        /// </summary>
        private void LabelIO_Click(object sender, EventArgs e)
        {
            if (sender is Label && m_IO != null)
            {
                Label label = sender as Label;
                // The index was stored as text by CreateUI.
                int Index = Convert.ToInt32(label.AccessibleDescription);
                if (label.BackColor == Color.Blue)
                {
                    m_IO.Output(Index, true);
                    label.BackColor = Color.Red;
                }
                else
                {
                    m_IO.Output(Index, false);
                    label.BackColor = Color.Blue;
                }
            }
        }


        /// <summary>
        /// The iSetupForm members pass straight through to the matching Form methods.
        /// </summary>
        void iSetupForm.Hide()
        {
            this.Hide();
        }

        void iSetupForm.Show(IWin32Window owner)
        {
            this.Show(owner);
        }

        DialogResult iSetupForm.ShowDialog(IWin32Window owner)
        {
            return this.ShowDialog(owner);
        }

        #endregion

        #region 類別

        #endregion
    }
}
