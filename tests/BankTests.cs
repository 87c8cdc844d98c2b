using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using Xunit;

namespace Tests
{
    public class BankTests : GameTest
    {
        [Fact]
        public void B1_StartSeedsSettingsPutsBlipsAndPostsTicker()
        {
            NewGame();
            Assert.Equal("[BANK_SETTINGS]\nCheckingBalance=4000\nSavingsBalance=0\nBusinessAccountBalance=4000\n", File.ReadAllText(Ini("BankModConfig")));
            Assert.Equal(5, World.Blips.Count(blip => blip.Name == "Maze Bank Branch" && blip.Sprite == BlipSprite.DollarSign && blip.Color == BlipColor.Green));
            Assert.True(Ticker("World Banking active"));
        }
    }
}
