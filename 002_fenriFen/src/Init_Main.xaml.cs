/*
 * Shows one content page at a time in the page_dl frame and replaces it whenever a menu button is
 * clicked. On load it makes sure AppState.StationId is set, asking for it through the Frm_CZ_Set
 * dialog before the first page is shown. Every handler swallows exceptions, so a page that fails
 * to build leaves the current page in place.
 */
using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls;
using fenriFen;

namespace fenriFen
{
    /// <summary>
    /// Interaction logic for Init_Main.xaml
    /// </summary>
    public partial class Init_Main : DXWindow
    {
        public Init_Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once the window has loaded; a null or empty station id triggers the dialog, and
        /// cancelling it closes this window without navigating.
        /// </summary>
        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (AppState.StationId == "" || AppState.StationId == null)
                {
                    Frm_CZ_Set frm = new Frm_CZ_Set();
                    if (frm.ShowDialog() == true)
                    {
                        AppState.StationId = frm.czId;
                    }
                    else
                    {
                        this.Close();                             //当窗体退出后，回退界面到上级界面，退出当前窗体
                        return;
                    }
                }

                // Page_czgl is the starting page, the same one the norrifen button opens.
                page_dl.Navigate(new Page_czgl());
            }
            catch
            { }
        }

        /// <summary>
        /// Each button handler builds a new page instance on every click, so a page's state is not
        /// kept between visits.
        /// </summary>
        private void norrifen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_czgl());
            }
            catch
            { }
        }

        private void rygk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_Whb_SB());
            }
            catch
            { }
        }

        private void rwgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_Whb_Cslx());
            }
            catch
            { }
        }

        private void dhxt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_Jksbb());
            }
            catch
            { }
        }

        private void xtgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_jcsbb());
            }
            catch
            { }
        }

        private void dkgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_dksbb());
            }
            catch
            { }
        }

        private void ktgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_ktsbb());
            }
            catch
            { }
        }

        private void dlgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_cdsbb());
            }
            catch
            { }
        }

        private void sgbj_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_sgbjsbb());
            }
            catch
            { }
        }
    }
}
