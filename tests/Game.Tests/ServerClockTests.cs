using System;
using JALTAREL.Core;
using Xunit;

// The server's clock as a reference: the game's timers (promotions, maintenance) read it back.
public class ServerClockTests
{
    [Theory]
    [InlineData(-3)]
    [InlineData(3)]
    public void ReferenceTimeFollowsTheServerClockOnEitherSide(int hoursFromDevice)
    {
        var reference = DateTime.UtcNow.AddHours(hoursFromDevice);
        var time = new UpdatedTimeFromAReference { SetReferenceTime = reference };

        var copy = new UpdatedTimeFromAReference(time);

        Assert.InRange((copy.ReferenceTime.ToUniversalTime() - reference).TotalSeconds, -5, 5);
    }
}
