/*
 * StatusLights.For turns a phone status line into a light. Connected gives green, not connected
 * gives red, and connecting or paused gives orange. The red line also contains "connected", yet it
 * still comes out red.
 */
namespace Pelravia.Tests;

public class ChromeTests
{
    [Fact]
    public void Connection_light_follows_the_phone_status()
    {
        Assert.Equal(StatusLights.Light.Green, StatusLights.For("iPhone: connected to Demo iPhone (Bluetooth)"));
        Assert.Equal(StatusLights.Light.Red, StatusLights.For("iPhone: not connected, retrying (connected to nothing)"));
        Assert.Equal(StatusLights.Light.Orange, StatusLights.For("iPhone: connecting over Bluetooth…"));
        Assert.Equal(StatusLights.Light.Orange, StatusLights.For("iPhone: paused for setup"));
    }
}
