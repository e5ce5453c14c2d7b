/*
 * Main window that shows the program's pages in the page_dl frame. On load it makes sure pub.u_cz
 * holds a value. If it is empty, the window asks for it through the Frm_CZ_Set dialog and closes
 * itself if the dialog is cancelled. It then shows Page_czgl. Each menu handler navigates the
 * frame to a newly built page, so a page left earlier keeps no state. Exceptions from building or
 * navigating are swallowed.
 */
using System.Windows;
using DevExpress.Xpf.Core;

namespace fenriFen
{
    public partial class Init_Main : DXWindow
    {
        public Init_Main()
        {
            InitializeComponent();
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (pub.u_cz == "" || pub.u_cz == null)
                {
                    Frm_CZ_Set czg = new Frm_CZ_Set();
                    // ShowDialog returns true only when the dialog confirms; a false or null
                    // result closes this window instead of storing czId.
                    if (czg.ShowDialog() == true)
                    { pub.u_cz = czg.czId; }
                    else
                    {
                        this.Close();
                        // The return stops the handler from navigating a window that is already
                        // closing.
                        return;
                    }
                }
                page_dl.Navigate(new Page_czgl());

            }
            catch
            {
                
            }
        }

        private void norrifen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Goes back to the same start page the load handler shows, as a fresh instance.
                page_dl.Navigate(new Page_czgl());
            }
            catch
            {
            }        
        }        

        private void rygk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_Whb_SB());
            }
            catch
            {
            }
        }

        private void rwgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_Whb_Cslx());
            }
            catch
            {
            }
        }

        private void dhxt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_Jksbb());
            }
            catch
            {
            }
        }

        private void xtgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_jcsbb());
            }
            catch
            {
            }
        }

        private void dkgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_dksbb());
            }
            catch
            {
            }
        }

        private void ktgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_ktsbb());
            }
            catch
            {
            }
        }

        private void dlgl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                page_dl.Navigate(new Page_cdsbb());
            }
            catch
            {
            }
        }      

       
    }
}
