/*
 * Search form that displays four members, including IsActive, but searches only Name, Description
 * and DisplayID, so the flag is shown yet never matched.
 */
using System.ComponentModel;

namespace PriraTor.Connectors.MyobAccountRight.Forms
{
    internal class CategorySearch_Form : BaseSearch_Form
    {
        private IContainer components;

        public CategorySearch_Form( )
        {
            InitializeComponent( );
        }


        public override string[] DisplayMembers => new[] { "Name", "Description", "DisplayID", "IsActive" };

        public override string[] SearchMembers => new[] { "Name", "Description", "DisplayID" };

        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
                components.Dispose( );

            base.Dispose( disposing );
        }

        private void InitializeComponent( )
        {
            this.components = new System.ComponentModel.Container( );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "CategorySearch_Form";
        }



    }
}
