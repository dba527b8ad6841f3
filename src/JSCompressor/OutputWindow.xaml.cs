/*
 * Progress window with a text box: the string constructor sets its first text, addText appends
 * text unchanged, and addTextLine appends text followed by a newline.
 */
namespace JSCompressor {
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class OutputWindow : System.Windows.Window {
        
        /// <summary>
        /// OutputWindow Constructor
        /// </summary>
        public OutputWindow() {
            this.InitializeComponent();
        }

        public OutputWindow(string text)
        {
            this.InitializeComponent();
            this.outputText.Text = text;
        }

        public void addText(string text)
        {
            outputText.Text += text;
        }

        public void addTextLine(string text)
        {
            outputText.Text += text + "\n";
        }
    }
}
