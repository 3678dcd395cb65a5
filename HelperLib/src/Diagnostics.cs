/*
 * Provides level-filtered tracing on top of System.Diagnostics.Trace, gated by one TraceSwitch
 * named after the running process. Print dispatches a TraceLevel to TraceError, TraceWarning,
 * TraceInformation or TraceDebug, and each of those checks its own flag on the shared switch
 * before writing. The Error, Warning and Info methods pass the message or format string through
 * Util.StripHtmlTags first. The Debug methods write the raw text under a category built from the
 * process name, process id and managed thread id. StyleChangedArgs is an unrelated event payload
 * that carries a skin name.
 */
using System;
using System.Diagnostics;

namespace HelperLib
{
    /// <summary>
    /// Event data whose SkinName is set once by the constructor and is read-only to other classes.
    /// </summary>
    public class StyleChangedArgs : EventArgs
    {
        public string SkinName { get; private set; }

        public StyleChangedArgs(string skinName)
        {
            SkinName = skinName;
        }
    }

    /// <summary>
    /// Static facade whose calls are omitted by the compiler unless the calling code defines TRACE,
    /// or for Print and TraceDebug, TRACE or DEBUG.
    /// </summary>
    public class Diagnostics
    {
        /// <summary>
        /// エラーメッセージおよびそれ以上の情報をトレースしているかどうかを
        /// 示す値を取得します。
        /// </summary>
        public static bool Error { get { return AppSwitch.TraceError; } }

        /// <summary>
        /// 警告メッセージおよびそれ以上の情報をトレースしているかどうかを
        /// 示す値を取得します。
        /// </summary>
        public static bool Warning { get { return AppSwitch.TraceWarning; } }

        /// <summary>
        /// 情報メッセージおよびそれ以上の情報をトレースしているかどうかを
        /// 示す値を取得します。
        /// </summary>
        public static bool Info { get { return AppSwitch.TraceInfo; } }

        /// <summary>
        /// 詳細メッセージおよびそれ以上の情報をトレースしているかどうかを
        /// 示す値を取得します。
        /// </summary>
        public static bool Verbose { get { return AppSwitch.TraceVerbose; } }

        /// <summary>
        /// 指定されたメッセージを、指定されたトレースレベルで出力します。
        /// </summary>
        /// <param name="level">出力するメッセージの権限レベル。</param>
        /// <param name="message">出力するメッセージ。</param>
        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void Print(TraceLevel level, string message)
        {
            // TraceLevel orders Off=0, Error=1, Warning=2, Info=3, Verbose=4, so a switch at
            // Warning (2) lets Print(Error) and Print(Warning) through but drops Print(Info).
            // Passing TraceLevel.Off always passes this test, but it matches no case below, so
            // nothing is written.
            if (AppSwitch.Level >= level)
            {
                // In this assembly, if DEBUG is defined without TRACE, the calls to the TRACE-only
                // targets are removed and only the Verbose branch still writes output.
                switch (level)
                {
                    case TraceLevel.Error:
                        TraceError(message);
                        break;
                    case TraceLevel.Warning:
                        TraceWarning(message);
                        break;
                    case TraceLevel.Info:
                        TraceInformation(message);
                        break;
                    case TraceLevel.Verbose:
                        TraceDebug(message);
                        break;
                }
            }
        }

        /// <summary>
        /// 指定された複合フォーマット情報を、指定されたトレースレベルで出力します。
        /// </summary>
        /// <param name="level">出力するメッセージの権限レベル。</param>
        /// <param name="format">複合フォーマット文字列。</param>
        /// <param name="args">複合フォーマット文字列を置き換えるために使用する引数。</param>
        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void Print(TraceLevel level, string format, params object[] args)
        {
            // This is the same gate as the single-message overload; args is handed on unformatted,
            // and the chosen target does the formatting.
            if (AppSwitch.Level >= level)
            {
                switch (level)
                {
                    case TraceLevel.Error:
                        TraceError(format, args);
                        break;
                    case TraceLevel.Warning:
                        TraceWarning(format, args);
                        break;
                    case TraceLevel.Info:
                        TraceInformation(format, args);
                        break;
                    case TraceLevel.Verbose:
                        TraceDebug(format, args);
                        break;
                }
            }
        }

        /// <summary>
        /// 指定されたトレースレベルで、指定されたメッセージを出力します。
        /// </summary>
        /// <param name="message">出力する、追跡するメッセージ（エラーレベル）。</param>
        [Conditional("TRACE")]
        public static void TraceError(string message)
        {
            if (AppSwitch.TraceError)
            {
                // Tags are removed before Trace.TraceError adds its own source and event-type
                // prefix.
                System.Diagnostics.Trace.TraceError(Util.StripHtmlTags(message));
            }
        }

        /// <summary>
        /// 指定されたトレースレベルで、指定された文字列および引数の配列を置き換える文字列を出力します。
        /// </summary>
        /// <param name="format">出力する複合フォーマット文字列（エラーレベル）。</param>
        /// <param name="args">書式設定するオブジェクトの配列。</param>
        [Conditional("TRACE")]
        public static void TraceError(string format, params object[] args)
        {
            if (AppSwitch.TraceError)
            {
                // Only the format string is stripped; Trace inserts args afterwards, so any markup
                // inside the arguments reaches the listeners unchanged.
                System.Diagnostics.Trace.TraceError(Util.StripHtmlTags(format), args);
            }
        }


        /// <summary>
        /// 指定されたトレースレベルで、指定されたメッセージを出力します。
        /// </summary>
        /// <param name="message">出力する、追跡するメッセージ（警告レベル）。</param>
        [Conditional("TRACE")]
        public static void TraceWarning(string message)
        {
            if (AppSwitch.TraceWarning)
            {
                // The warning flag is also true at Info and Verbose, so this writes whenever the
                // switch is at Warning or higher.
                System.Diagnostics.Trace.TraceWarning(Util.StripHtmlTags(message));
            }
        }

        /// <summary>
        /// 指定されたトレースレベルで、指定された文字列と引数の配列を置き換える文字列を出力します。
        /// </summary>
        /// <param name="format">出力する複合フォーマット文字列（警告レベル）。</param>
        /// <param name="args">書式設定するオブジェクトの配列。</param>
        [Conditional("TRACE")]
        public static void TraceWarning(string format, params object[] args)
        {
            if (AppSwitch.TraceWarning)
            {
                // As with the error overload, Util.StripHtmlTags runs on the format before
                // placeholders are filled, leaving the args untouched.
                System.Diagnostics.Trace.TraceWarning(Util.StripHtmlTags(format), args);
            }
        }

        /// <summary>
        /// 指定されたトレースレベルで、指定されたメッセージを出力します。
        /// </summary>
        /// <param name="message">出力する、情報メッセージ。</param>
        [Conditional("TRACE")]
        public static void TraceInformation(string message)
        {
            if (AppSwitch.TraceInfo)
            {
                // Writes only when the switch is at Info or Verbose.
                System.Diagnostics.Trace.TraceInformation(Util.StripHtmlTags(message));
            }
        }

        /// <summary>
        /// 指定されたトレースレベルで、指定された文字列および引数の配列を置き換える文字列を出力します。
        /// </summary>
        /// <param name="format">出力する複合フォーマット文字列（情報レベル）。</param>
        /// <param name="args">書式設定するオブジェクトの配列。</param>
        [Conditional("TRACE")]
        public static void TraceInformation(string format, params object[] args)
        {
            if (AppSwitch.TraceInfo)
            {
                System.Diagnostics.Trace.TraceInformation(Util.StripHtmlTags(format), args);
            }
        }



        /// <summary>
        /// 指定されたトレースレベルで、指定されたメッセージを出力します。
        /// </summary>
        /// <param name="message">出力する、追跡するメッセージ（詳細レベル）。</param>
        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void TraceDebug(string message)
        {
            if (AppSwitch.TraceVerbose)
            {
                // WriteLine(message, category) puts the category before the message, for example
                // "App [4120|7] Verbose: text". The extra NewLine leaves a blank line after each
                // entry, and unlike the other levels, no HTML stripping is done here.
                System.Diagnostics.Trace.WriteLine(
                    message + Environment.NewLine,
                    // プロセスID
                    string.Format("{0} [{1}|{2}] {3}",
                    ProcessHelper.NameOfCurrentRunningProcess,
                    ProcessHelper.CurrentRunningProcess.Id,
                    System.Threading.Thread.CurrentThread.ManagedThreadId,
                    TraceLevel.Verbose.ToString()));
            }
        }


        /// <summary>
        /// 指定されたトレースレベルで、指定された文字列および引数の配列を置き換える文字列を出力します。
        /// </summary>
        /// <param name="format">出力する複合フォーマット文字列（詳細レベル）。</param>
        /// <param name="args">書式設定するオブジェクトの配列。</param>
        [Conditional("TRACE"), Conditional("DEBUG")]
        public static void TraceDebug(string format, params object[] args)
        {

            if (AppSwitch.TraceVerbose)
            {
                // string.Format runs here, not in Trace, so a format whose placeholders exceed
                // args throws FormatException, and only when Verbose tracing is on.
                System.Diagnostics.Trace.WriteLine(
                    string.Format(format, args) + Environment.NewLine,
                    // プロセスID
                    string.Format("{0} [{1}|{2}] {3}",
                    ProcessHelper.NameOfCurrentRunningProcess,
                    ProcessHelper.CurrentRunningProcess.Id,
                    System.Threading.Thread.CurrentThread.ManagedThreadId,
                    TraceLevel.Verbose.ToString()));
            }
        }


        /// <summary>
        /// Created in the static initializer, so the name is fixed for the life of the process.
        /// Removing ".vshost" gives "App.vshost" the same switch name as "App". The level comes
        /// from a switch of that name in the application configuration; with none configured,
        /// TraceSwitch starts at Off and every flag above is false.
        /// </summary>
        private static TraceSwitch AppSwitch = new System.Diagnostics.TraceSwitch(ProcessHelper.CurrentRunningProcess.ProcessName.Replace(".vshost", ""), string.Empty);
    }
}
