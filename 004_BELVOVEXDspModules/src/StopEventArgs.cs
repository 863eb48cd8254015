using System;

// ReSharper disable once CheckNamespace

namespace BELVOVEX.Dsp.Modules
{
	/// <summary>
    /// Аргумент, посылаемый через событие IModule классом StopEventArgs
    /// </summary>
    public class StopEventArgs : EventArgs
    {
        /// <summary>
        /// Устанавливает аргумент события
        /// </summary>
        /// <param name="emergency">Является ли выключение аварийным</param>
        /// <param name="message">Дополнительное описание</param>
        public StopEventArgs(bool emergency = false, string message = "")
        {
            // By default the stop is not an emergency and the message is empty.
            this.Emergency = emergency;
            this.Message = message;
        }

        /// <summary>
        /// Является ли выключение аварийным. Может вызываться, например, в SDR# при попытке плагина выделить занятые ресурсы
        /// </summary>
        public bool Emergency;
        /// <summary>
        /// Дополнительное описание
        /// </summary>
        public string Message;
    }
}
