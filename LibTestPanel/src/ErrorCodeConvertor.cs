/*
 * Maps picture-panel errors onto message error codes. Both ScriptExecuteError and MonitorInitError
 * become ScriptRunError, and any value not listed, including NoError itself, yields NoError.
 */
using System;
using MelviRix.Message;
using MelviRix.Monitor;

namespace MelviRix.Test.Panel
{
    public class ErrorCodeConvertor
    {
        public static ErrorCode Convert(PicturePanelError panelError)
        {
            ErrorCode errCode = ErrorCode.NoError;
            switch (panelError)
            {
                case PicturePanelError.ScriptReadError:
                    errCode = ErrorCode.ScriptReadError;
                    break;
                case PicturePanelError.ScriptCompileError:
                    errCode = ErrorCode.ScriptCompileError;
                    break;
                case PicturePanelError.ScriptInitError:
                    errCode = ErrorCode.ScriptInitError;
                    break;
                case PicturePanelError.ScriptExecuteError:
                    errCode = ErrorCode.ScriptRunError;
                    break;
                case PicturePanelError.MonitorInitError:
                    errCode = ErrorCode.ScriptRunError;
                    break;
                default:
                    errCode = ErrorCode.NoError;
                    break;
            }

            return errCode;
        }
    }
}
