using System.Windows;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        async void RefreshEffectPreview() {
            await ShowEffectPreviewAsync(null);
        }
    }
}
