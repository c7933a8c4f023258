/*
 * Maps scan preset names to image-processing settings held in a string-keyed option dictionary,
 * and reports how a saved dictionary relates to those presets. Apply writes a fixed preset's full
 * settings. Normalize copies saved options, fills any gaps from the base preset's defaults, and
 * relabels the style "custom" whenever an image setting differs from that preset. The String,
 * Number and Decimal readers return a fallback for missing, null or unparsable values. Description
 * and Warning turn a style or an option set into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PdfWorkbench
{
    internal static class ScanStyles
    {
        /// <summary>
        /// Order matters: IsFixed treats every entry except the last as a fixed preset, so "custom"
        /// must stay at the end. Labels is read in parallel with this array by index.
        /// </summary>
        internal static readonly string[] Keys = new[] { "natural", "clean", "text", "receipt", "certificate", "photo", "bw", "custom" };
        /// <summary>
        /// Display names, one for each entry in Keys at the same index, so both arrays must keep
        /// the same length and order.
        /// </summary>
        internal static readonly string[] Labels = new[]
        {
            "普通文档·智能强力净化", "白纸文档·清晰净白", "白纸文档·保字去阴影",
            "票据与浅字保留", "证书与奖状保真", "照片与深色封皮",
            "黑白文字", "自定义调整"
        };
        /// <summary>
        /// Normalize compares these settings against the preset's defaults to decide whether the
        /// style still matches. A key outside this list can change freely without turning the style
        /// into "custom".
        /// </summary>
        internal static readonly string[] ImageKeys = new[] { "colorMode", "strength", "denoise", "shadowMode", "creaseMode", "dewarpMode", "finishMode", "brightness", "contrast", "detectMode", "adaptiveMode", "borderMode", "borderWidth" };

        /// <summary>
        /// Returns fallback for a null dictionary, a missing key or a null value. Anything else is
        /// formatted with the invariant culture, so a stored 3d reads back as "3".
        /// </summary>
        internal static string String(IDictionary<string, object> values, string key, string fallback)
        {
            object value;
            return values == null || !values.TryGetValue(key, out value) || value == null ? fallback : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Parses as a double, clamps to [min, max], then rounds to even, so "2.5" gives 2 and
        /// "7.6" with max 5 gives 5. Missing, unparsable, NaN and infinite values return fallback
        /// without clamping.
        /// </summary>
        internal static int Number(IDictionary<string, object> values, string key, int fallback, int min, int max)
        {
            double value;
            if (!Double.TryParse(String(values, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || Double.IsNaN(value) || Double.IsInfinity(value))
                return fallback;
            return (int)Math.Round(Math.Max(min, Math.Min(max, value)));
        }
        /// <summary>
        /// Parses and clamps like Number but does not round. The fallback is returned as given, not
        /// clamped.
        /// </summary>
        internal static double Decimal(IDictionary<string, object> values, string key, double fallback, double min, double max)
        {
            double value;
            if (!Double.TryParse(String(values, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) || Double.IsNaN(value) || Double.IsInfinity(value))
                return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
        /// <summary>
        /// Treats "paper" as an alias of "natural". Every other value, including null, passes
        /// through unchanged.
        /// </summary>
        internal static string CanonicalStyle(string style) { return string.Equals(style, "paper", StringComparison.Ordinal) ? "natural" : style; }
        internal static bool IsFixed(string style) { return Keys.Take(Keys.Length - 1).Contains(CanonicalStyle(style), StringComparer.Ordinal); }
        /// <summary>
        /// Prefers scanStyle, then scanStyleBase, then "natural". For example, scanStyle "custom"
        /// with scanStyleBase "receipt" yields "receipt".
        /// </summary>
        internal static string BaseStyle(IDictionary<string, object> values)
        {
            var style = CanonicalStyle(String(values, "scanStyle", "natural"));
            if (IsFixed(style)) return style;
            style = CanonicalStyle(String(values, "scanStyleBase", "natural"));
            return IsFixed(style) ? style : "natural";
        }
        /// <summary>
        /// A style that is not fixed falls back to BaseStyle of the existing values, so the
        /// dictionary resets to the preset it came from. Every ImageKeys entry is written. For
        /// "receipt" this gives strength 35, denoise off, shadowMode local and borderWidth 1.
        /// </summary>
        internal static void Apply(IDictionary<string, object> values, string style)
        {
            if (values == null) throw new ArgumentNullException("values");
            style = CanonicalStyle(style);
            if (!IsFixed(style)) style = BaseStyle(values);
            values["scanStyle"] = values["scanStyleBase"] = style;
            values["colorMode"] = style == "bw" ? "bw" : "color";
            values["strength"] = style == "text" || style == "clean" ? 100 : style == "receipt" ? 35 : style == "certificate" ? 30 : style == "photo" ? 0 : style == "bw" ? 85 : 90;
            values["denoise"] = style == "clean" || style == "text" || style == "receipt" || style == "certificate" || style == "photo" ? "off" : "light";
            values["shadowMode"] = style == "text" || style == "clean" ? "preserve" : (style == "certificate" || style == "photo") ? "off" : style == "receipt" ? "local" : "model";
            values["brightness"] = 0; values["contrast"] = 0; values["detectMode"] = "auto"; values["adaptiveMode"] = style == "natural" ? "on" : "off";
            values["borderMode"] = style == "natural" ? "light" : "off"; values["borderWidth"] = style == "natural" ? 3d : 1d;
            values["creaseMode"] = style == "text" || style == "clean" ? "gentle" : "off"; values["dewarpMode"] = style == "natural" ? "auto" : "off"; values["finishMode"] = style == "natural" || style == "clean" ? "gentle" : "off";
        }
        /// <summary>
        /// Acts only when saved holds at least one of the older option keys. It then writes "off"
        /// into target for each newer feature that saved lacks, so the defaults merge, which fills
        /// only missing or null keys, cannot switch those features on.
        /// </summary>
        internal static void PreserveLegacyOptions(IDictionary<string, object> target, IDictionary<string, object> saved)
        {
            if (saved == null || !new[] { "strength", "colorMode", "denoise", "shadowMode", "creaseMode", "dewarpMode", "finishMode", "brightness", "contrast" }.Any(saved.ContainsKey)) return;
            if (!saved.ContainsKey("adaptiveMode")) target["adaptiveMode"] = "off";
            if (!saved.ContainsKey("borderMode")) target["borderMode"] = "off";
            if (!saved.ContainsKey("creaseMode")) target["creaseMode"] = "off";
            if (!saved.ContainsKey("dewarpMode")) target["dewarpMode"] = "off";
            if (!saved.ContainsKey("finishMode")) target["finishMode"] = "off";
        }
        internal static Dictionary<string, object> Normalize(IDictionary<string, object> values)
        {
            // Works on a copy, so the caller's dictionary is not modified.
            var result = values == null ? new Dictionary<string, object>() : new Dictionary<string, object>(values);
            var requested = CanonicalStyle(String(result, "scanStyle", "natural"));
            var baseStyle = BaseStyle(result);
            // Defaults come from the base preset rather than the requested one, because the
            // requested style may be "custom".
            var defaults = new Dictionary<string, object>(); Apply(defaults, baseStyle);
            // Must run before the defaults merge below, and it inspects the original values rather
            // than the copy.
            PreserveLegacyOptions(result, values);
            foreach (var item in defaults) if (!result.ContainsKey(item.Key) || result[item.Key] == null) result[item.Key] = item.Value;
            // The requested style survives only if it is fixed and every ImageKeys value equals
            // the default as an invariant string. For example, "natural" with brightness 10
            // becomes "custom" while scanStyleBase stays "natural".
            result["scanStyle"] = IsFixed(requested) && !ImageKeys.Any(key => !string.Equals(String(result, key, ""), String(defaults, key, ""), StringComparison.Ordinal)) ? requested : "custom";
            result["scanStyleBase"] = baseStyle;
            return result;
        }
        /// <summary>
        /// Null and unknown styles get the generic text, and "paper" shares the "natural" text.
        /// </summary>
        internal static string Description(string style)
        {
            switch (style)
            {
                case "paper": case "natural": return "普通文档默认增强基准90、白纸强力去阴影和轻度去噪，按每张图片明暗智能微调；彩色输出、自动线条展平（实验）、温和清晰净白，轻度清理3%外沿。";
                case "clean": return "适合普通白纸：保字去阴影、温和折痕淡化，再轻度增强文字边缘和提亮平滑纸面；不重绘文字、不自动展平。";
                case "text": return "适合白纸文字与印章：校正纸面明暗，温和减淡折痕阴影，默认不去噪、不改变文字形状；行线弯曲时可手动开启实验展平。";
                case "receipt": return "保留票据细字、铅笔字和浅色打印；温和去阴影，默认关闭去噪、智能加力和去残边。";
                case "certificate": return "保留证书底色、防伪纹、淡章与手写笔迹；默认关闭去阴影和去噪，可按需微调。";
                case "photo": return "适合照片、彩色图稿和深色封皮；默认只矫正边缘，保留原有明暗与质感。";
                case "bw": return "适合纯文字白纸；强力去阴影后输出黑白，默认关闭去残边。彩色印章、浅色底纹和照片会改变。";
                case "custom": return "当前为手动调整；参数应用于本批图片，四角修正仍逐张保留。";
                default: return "选择适合文件内容的固定预设，可随时微调并恢复；四角逐张保留。";
            }
        }
        /// <summary>
        /// Each check uses its own fallback, so a dictionary without shadowMode counts as "model"
        /// and gets that warning. The result is an empty string when no warning applies.
        /// </summary>
        internal static string Warning(IDictionary<string, object> values)
        {
            var warnings = new List<string>();
            if (String(values, "borderMode", "off") == "model") warnings.Add("原照分割为实验方式，仅清理所设外沿范围，可能误判纸边；请查看清理蒙版，宽背景请重定位。");
            if (String(values, "shadowMode", "model") == "model") warnings.Add("白纸强力去阴影可能减淡底纹、淡章和照片细节；可切换对应保真预设并对照原件。");
            if (String(values, "denoise", "light") == "strong") warnings.Add("较强去噪会柔化细字、人像和纸张底纹；建议先查看效果。");
            if (String(values, "shadowMode", "model") == "preserve") warnings.Add("保字去阴影适合白纸；有色底纹、照片和深色封皮请选保真预设。减淡折痕仅处理纸面浅阴影，无法补回破损笔画。");
            if (String(values, "dewarpMode", "off") == "auto") warnings.Add("线条展平为实验功能：优先用表格横竖线校正，否则依据文字行；签名随整页移动，依据不足时跳过，请对照原件。");
            if (String(values, "finishMode", "off") == "crisp") warnings.Add("较强清晰净白可能加重纸纹和低清晰度噪点；细字、浅字建议先选温和并对照原件。");
            return string.Join("\n", warnings.ToArray());
        }
    }
}
