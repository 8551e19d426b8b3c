using System;
using System.Text;
using Xunit;

namespace MelneNo.Tests
{
    /// <summary>The rules the firmware jobs rest on, through the form's own members.</summary>
    public class FirmwareRulesTests
    {
        [Fact]
        public void Check_UpdateFile_FindsKeywordAndVersion_OrRefusesTheImage()
        {
            Form_Main form = new Form_Main();
            byte[] image = Encoding.ASCII.GetBytes("\x01\x02head SPOT_CB_FW_V2.1.3\0tail");

            Global.Firmware found = (Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", image, "SPOT_CB_FW_");
            Assert.Equal("SPOT_CB_FW_:V2.1.3", found.Check_Result);
            Assert.Equal("V2.1.3", found.FW_Version);
            Assert.Equal(image.Length, found.FirmwareFileSize);
            Assert.Equal(0, found.STXStartAddress);
            Assert.Same(image, found.BinaryData);

            Assert.DoesNotContain(":", ((Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", image, "BAR_CB_FW_")).Check_Result);
            Assert.DoesNotContain(":", ((Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", Encoding.ASCII.GetBytes("SPOT_CB_FW_V2.1"), "SPOT_CB_FW_")).Check_Result);
            Assert.DoesNotContain(":", ((Global.Firmware)Ui.Call(form, "Check_UpdateFile", "", "2.1", null, "SPOT_CB_FW_")).Check_Result);
            form.Dispose();
        }

        [Fact]
        public void Check_Product_Mode_ReportsModeAndBoard_InApplication_Bootloader_AndOnTheDriverBus()
        {
            Form_Main form = new Form_Main();
            using (Lamp lamp = new Lamp("q10.ini", 45))
            {
                Global.dictionary_COM.Clear();
                Global.dictionary_COM[lamp.Port] = new Product { Serial_Port = lamp.Port };
                Global.COMportAddress = lamp.Port;
                Product product = Global.dictionary_COM[lamp.Port];
                cls_universal cu = new cls_universal();

                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("AP/CB", product.ProductMode + "/" + product.Model_Board);

                cu.SendData_Driver(lamp.Port, 115200);
                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("AP/DB", product.ProductMode + "/" + product.Model_Board);

                cu.SendData_BOOTME(lamp.Port, 115200, 1, 0);
                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("BT/DB", product.ProductMode + "/" + product.Model_Board);

                cu.SendData_reboot(lamp.Port, 250000);
                cu.SendData_BOOTME(lamp.Port, 115200, 1, 1);
                Ui.Call(form, "Check_Product_Mode", 0);
                Assert.Equal("BT/CB", product.ProductMode + "/" + product.Model_Board);
            }
            Ui.Call(form, "Check_Product_Mode", 0);
            Assert.Equal("Error", Global.dictionary_COM[Global.COMportAddress].ProductMode);
            form.Dispose();
        }
    }
}
