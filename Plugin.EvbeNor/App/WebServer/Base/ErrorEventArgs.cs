using System;

namespace Plugin.EvbeNor.App.WebServer.Base
{
    /// <summary> Параметры для события ошибки.</summary>
    public class ErrorEventArgs
    {
        /// <summary> Ошибка.</summary>
        public Exception Exception { get; set; }

        /// <summary> Сообщение ошибки.</summary>
        public string Message { get; set; }
    }
}
