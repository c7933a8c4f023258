using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PdfWorkbench
{
    // 扫描修正工作台的状态与控件：本批图片、逐张四角草稿、增强参数，以及预览区四角叠加层和文件区下方的工具面板。
    public sealed partial class QuickWindow
    {
        /// <summary>
        /// scanUpdatingTools is set while controls are filled in code, so their change handlers do
        /// nothing.
        /// </summary>
        private bool scanCorrectionActive, scanLoading, scanRendering, scanMaskMode, scanSuspendPreviewLoading, scanUpdatingTools;
        private Op scanOperation;
        private Dictionary<string, object> scanArguments;
        private List<string> scanPaths = new List<string>();
        /// <summary>
        /// Drafts are keyed by path without regard to case, and they persist while moving between
        /// images of the batch.
        /// </summary>
        private readonly Dictionary<string, ScanPageDraft> scanPages = new Dictionary<string, ScanPageDraft>(StringComparer.OrdinalIgnoreCase);
        private string scanCurrentPath;
        /// <summary>
        /// Async loads and renders capture these numbers. A mismatch afterwards marks the result as
        /// stale.
        /// </summary>
        private int scanLoadVersion, scanRenderVersion;
        private CancellationTokenSource scanLoadCancellation, scanRenderCancellation;
        private DispatcherTimer scanRenderTimer;

        private Grid scanImageArea;
        private Canvas scanOverlay;
        private Path scanOutside;
        private Polygon scanPolygon;
        private readonly List<Thumb> scanHandles = new List<Thumb>();
        private Border scanToolsHost;
        private StackPanel scanTools, scanBorderWidthPanel;
        private RowDefinition scanFileListRow, scanToolsRow;
        private ComboBox scanStyle, scanColor, scanDenoise, scanShadow, scanCrease, scanDewarp, scanFinish, scanDetection, scanAdaptive, scanBorder, scanPdfPaper;
        private Slider scanStrength, scanBrightness, scanContrast, scanBorderWidth;
        private TextBlock scanStrengthLabel, scanBrightnessLabel, scanContrastLabel, scanBorderWidthLabel, scanStatus, scanWarning, scanProcessingNote;
        private Button scanRedetect, scanFullImage, scanRestore, scanMaskPreview, scanConfirmCorners, scanResetStyle, scanExport, scanStop, scanExit;

        /// <summary>
        /// Only these two operation keys open the scan workbench.
        /// </summary>
        private static bool IsScanOperation(string operation)
        {
            return operation == "scanEnhancePdf" || operation == "scanEnhanceImage";
        }
    }
}
