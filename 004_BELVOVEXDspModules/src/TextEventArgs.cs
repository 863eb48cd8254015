using System;

// ReSharper disable once CheckNamespace

namespace BELVOVEX.Dsp.Modules
{
	/// <summary>
    /// Аргумент, посылаемый через событие IModule классом TextEventArgs
    /// </summary>
    public class TextEventArgs : EventArgs
    {
        /// <summary>
        /// Устанавливает аргумент события
        /// </summary>
        /// <param name="Text">Добавляемое текстовое значение</param>
        public TextEventArgs(string Text)
        {
            // The text is stored as given, including null.
            this.Text = Text;
        }
        /// <summary>
        /// Добавляемое текстовое значение
        /// </summary>
        public string Text;
    }
}
