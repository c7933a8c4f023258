using System;
using System.Collections.Generic;
using System.Globalization;

namespace PdfWorkbench {
    /// <summary>
    /// Interprets the arguments of the password and unlock-editing operations and refuses to
    /// unlock documents that carry digital signatures or whose signature state is unknown.
    /// </summary>
    internal static class QuickPasswordOperationOptions {
        internal static bool RemovesEncryption(string operation,IDictionary<string,object> args){
            // unlockEditing always removes encryption; password only does so when the
            // remove flag is explicitly true.
            if(operation=="unlockEditing")return true;
            if(operation!="password")return false;
            object value;
            if(args==null||!args.TryGetValue("remove",out value)||value==null)return false;
            // Any value is parsed via its invariant string form, so "True" or "false" pass, but 1
            // or "yes" throw instead of counting as false.
            bool remove;if(!bool.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),out remove))throw new ArgumentException("remove 必须为 true 或 false。");
            return remove;
        }
        internal static bool NeedsNewPassword(string operation,IDictionary<string,object> args){
            if(operation!="password"||RemovesEncryption(operation,args))return false;
            object value;
            // A missing or empty newPassword both count as needing one.
            return args==null||!args.TryGetValue("newPassword",out value)||string.IsNullOrEmpty(Convert.ToString(value,CultureInfo.InvariantCulture));
        }
        internal static void NormalizeArguments(string operation,IDictionary<string,object> args){
            if(args==null)return;
            // Stores a real bool, false when the flag was absent.
            if(operation=="password"){args["remove"]=RemovesEncryption(operation,args);}
            else if(operation=="unlockEditing"){args.Remove("remove");args.Remove("newPassword");args.Remove("ownerPassword");}
        }
        internal static void RequireUnsignedUnlock(int signatureCount){
            // A negative count means the signature state is unknown and gets a different exception
            // type from a signed document.
            if(signatureCount<0)throw new NotSupportedException("当前 PDF 组件无法确认文档的数字签名状态，未生成解锁副本。请更新组件，或使用文档签发方提供的编辑版本。");
            if(signatureCount>0)throw new ArgumentException("此 PDF 含数字签名或认证签名，不在“解锁编辑”的处理范围，本次未生成输出。请联系签发方取得可编辑副本；原文件保持不变。");
        }
    }
}
