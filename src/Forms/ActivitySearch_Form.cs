/*
 * Search form that supplies only its displayed member names and its designer setup, and leaves
 * search handling to BaseSearch_Form.
 */
using System.ComponentModel;

namespace PriraTor.Connectors.MyobAccountRight.Forms
{
    internal class ActivitySearch_Form : BaseSearch_Form
    {
        private IContainer components;

        public ActivitySearch_Form( )
        {
            InitializeComponent( );
        }


        public override string[] DisplayMembers => new[] { "DisplayID", "Name", "Description" };

        protected override void Dispose( bool disposing )
        {
            // components is never assigned in this form, so this check keeps Dispose from touching
            // a null container.
            if( disposing && ( components != null ) )
                components.Dispose( );

            base.Dispose( disposing );
        }

        private void InitializeComponent( )
        {
            this.SuspendLayout( );
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 416, 200 );
            this.Name = "AccountSearch_Form";
            this.Text = "AccountSearch_Form";
            this.ResumeLayout( false );

        }




    }
}
