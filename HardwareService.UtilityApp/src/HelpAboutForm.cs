/*
 * Defines an empty help/about window. Its setup creates only a components container, a scaling
 * mode and a title, and Dispose releases that container along with the form.
 */
using System.ComponentModel;
using System.Windows.Forms;
using ClientLib;

namespace HardwareService.UtilityApp
{
    public class HelpAboutForm : Form
    {
        private IContainer components;

        public HelpAboutForm()
        {
            InitializeComponent();
        }

        
        protected override void Dispose( bool disposing )
        {
            if ( disposing && 
                 ( null != components ) )
             {
                 components.Dispose();
             }
             base.Dispose( disposing );
         }


        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "HelpAboutForm";
        }
    }
}
