/*
 * Covers the lamp search and the lamp screen. The first test runs a FOTA server and a q10.ini lamp
 * emulator, then checks the product fields and screen controls the search fills. The second runs
 * with no lamp, checks the no-product screen, then sends two window messages to WndProc. The third
 * calls Load_Product_Screen on a hand-built product to see which panel and button show for
 * up-to-date, newer-driver and offline cases.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The lamp search and the lamp screen.</summary>
    public class SearchTests
    {
        [Fact]
        public void Search_FindsTheEmulatedLamp_FillsItsProduct_AndShowsTheLampScreen()
        {
            using (Fota fota = new Fota(8095, Path.Combine(StandIn.Root, "stubs", "fota", "files")))
            using (Lamp lamp = new Lamp("q10.ini", 46))
            {
                Global.FOTA_new = fota.Address;
                Form_Main form = Ui.Start();
                // Global.Log is the failure message, showing the program's log if the screen never
                // appears.
                Assert.True(Ui.Pump(() => Ui.Visible(form, "panel_LampMsg"), 60), Global.Log);

                // The product is keyed by the port the emulator opened, and that port must also be
                // COMportAddress.
                Product product = Global.dictionary_COM[lamp.Port];
                Assert.Equal(lamp.Port, Global.COMportAddress);
                Assert.Equal("Pelvitix_Q10_Color_LR", product.Model_Name);
                Assert.Equal("AP/CB", product.ProductMode + "/" + product.Model_Board);
                Assert.Equal("V2.0/V2.9.3", product.ProductVersion_CB + "/" + product.ProductVersion_DB);
                Assert.Equal("Q10C26080001", product.Product_ArraySN_CB);
                Assert.Equal(new[] { "Q10D26080001" }, product.Product_ArraySN_DB);
                Assert.Equal("3.1_2026_08_01", product.ProductVersion_EEPROM);
                // New versions come from the FOTA server and carry no V prefix, unlike the lamp's
                // own versions.
                Assert.Equal("2.1/3.0", product.Update_New_Version_CB + "/" + product.Update_New_Version_DB);
                Assert.Equal("Update V2.1", Ui.Field<Button>(form, "button_1").Text);
                Assert.Equal("V2.0 / V2.9.3", Ui.Field<Label>(form, "LabelFirmwareVersion").Text);
                Assert.NotNull(Ui.Field<PictureBox>(form, "pictureBox_product").Image);
                Ui.Close(form);
            }
        }

        [Fact]
        public void Search_WithoutALamp_EndsAfterTenTries_OnTheNoProductScreen_UntilADeviceArrives()
        {
            Global.FOTA_new = "";
            Form_Main form = Ui.Start();
            Assert.True(Ui.Pump(() => Ui.Visible(form, "button_installdriver"), 120));
            Assert.Equal(11, Global.Search_Product_Count);
            Assert.Equal("No product found.", Ui.Field<Label>(form, "label_Search_1").Text);
            // With no lamp, no product is left in the dictionary.
            Assert.Empty(Global.dictionary_COM);

            // A mouse move with both buttons and Shift held carries 7 in wParam, the node-change code.
            Ui.Call(form, "WndProc", Message.Create(form.Handle, 0x0200, (IntPtr)7, IntPtr.Zero));
            // The mouse message must leave the no-product screen as it was.
            Assert.True(Ui.Visible(form, "button_installdriver"));
            // 0x0219 is WM_DEVICECHANGE and 0x8000 is device arrival; it must restart the search
            // with the count back at 1.
            Ui.Call(form, "WndProc", Message.Create(form.Handle, 0x0219, (IntPtr)0x8000, IntPtr.Zero));
            Assert.Equal(1, Global.Search_Product_Count);
            Assert.True(Ui.Visible(form, "panel_Search_Product"));
            Ui.Close(form);
        }

        [Fact]
        public void LampScreen_ShowsUpToDate_Offline_OrTheDriversNewVersion()
        {
            // No search runs here: the form is shown directly and the product is set by hand.
            Form_Main form = new Form_Main();
            form.Show();
            Product product = new Product { Model_Name = "Pelvitix_Bar_Color", ProductVersion_CB = "V2.1", ProductVersion_DB = "V2.6", Driver_Qty = 1 };

            // The lamp's V2.1 equals the new controller version 2.1, so no button and the
            // up-to-date panel.
            product.Update_New_Version_CB = "2.1";
            Ui.Call(form, "Load_Product_Screen", product);
            Assert.False(Ui.Visible(form, "button_1"));
            Assert.True(Ui.Visible(form, "panel_CB_Complete"));

            // A driver version of 3.0, newer than V2.6, hides the up-to-date panel and the button
            // offers V3.0.
            product.Update_New_Version_DB = "3.0";
            // Load_UI with "Search Product" resets the screens before the next case.
            Ui.Call(form, "Load_UI", "Search Product", true);
            Ui.Call(form, "Load_Product_Screen", product);
            Assert.False(Ui.Visible(form, "panel_CB_Complete"));
            Assert.Equal("Update V3.0", Ui.Field<Button>(form, "button_1").Text);

            // With both new versions empty, the offline panel shows and there is no update button.
            product.Update_New_Version_CB = product.Update_New_Version_DB = "";
            Ui.Call(form, "Load_UI", "Search Product", true);
            Ui.Call(form, "Load_Product_Screen", product);
            Assert.True(Ui.Visible(form, "panel_NoConnectInternet"));
            Assert.False(Ui.Visible(form, "button_1"));
            Ui.Close(form);
        }
    }
}
