/*
 * A dialog whose public list box holds sheet names; OK or Cancel sets its result.
 */
using System.Windows.Forms;

namespace DataTranLib
{
    public partial class FormSelect : Form
    {
        public FormSelect()
        {
            InitializeComponent();
        }


    }
}
