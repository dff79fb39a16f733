/*
 * Declares how a host shows a device's setup form, either modally, modelessly, or docked inside a
 * parent window.
 */
using System.Windows.Forms;

namespace DRAVALIN.CommonUtility
{
    /// <summary>
    /// 裝置的設定表單, 由主程式顯示或嵌入
    /// </summary>
    public interface iSetupForm
    {
        void Hide();

        void Show(IWin32Window owner);

        DialogResult ShowDialog(IWin32Window owner);

        void Attach(IWin32Window aParent, DockStyle Style);

        void Detach();
    }
}
