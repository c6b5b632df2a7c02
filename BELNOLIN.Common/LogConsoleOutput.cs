/*
 * Sends text written to a TextWriter into a WPF TextBox. The inherited Write overloads reach the
 * single Write(char) override one character at a time.
 */
using System.IO;
using System.Text;
using System.Windows.Controls;

namespace BELNOLIN.Common
{
    public class LogConsoleOutput : TextWriter
    {
        private TextBox textBox;
        public LogConsoleOutput(TextBox output)
        {
            this.textBox = output;
        }
        public override void Write(char value)
        {
            base.Write(value);
            // Queued on the control's UI thread without waiting, so background threads can write
            // without touching the TextBox directly.
            textBox.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                textBox.AppendText("" + value);
            }));
        }
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
