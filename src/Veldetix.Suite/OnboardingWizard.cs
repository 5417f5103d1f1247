using Drawing = System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using System.Text.Json;

namespace Veldetix.Onboarding;

/// <summary>Drag nativo della finestra senza bordo: ReleaseCapture + SendMessage(HTCAPTION).</summary>
internal static class WizardDragNative
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    internal static void BeginDrag(IntPtr hwnd)
    {
        ReleaseCapture();
        SendMessage(hwnd, 0x00A1 /*WM_NCLBUTTONDOWN*/, 2 /*HTCAPTION*/, IntPtr.Zero);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value);

    /// <summary>Owner owner-proprietà via GWLP_HWNDPARENT: Z-order ma NESSUN
    /// owner-disable (Eto.ModalForUiThread era modale app-wide: Rhino
    /// intero inerte finché il wizard era aperto).</summary>
    internal static void SetOwner(IntPtr hwnd, IntPtr owner) => SetWindowLongPtr(hwnd, -8, owner);
}
