/*
 * Checks the image paths of SensorInterface against a DeviceSession: a one-off snapshot, the
 * live-image stream with its enable and disable mode switch, and the index rule of RingBuf. Each
 * device test opens its own session in a using block, so the connection is closed even when an
 * assertion fails. Image bytes are compared with the JPEG loaded once into _Jpeg; that file must
 * sit in the test output folder, or the static initializer throws and every test in the class
 * fails.
 */
using System;
using System.IO;
using System.Threading;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class ImageJobTests
  {
    /// <summary>The JPEG the stand-in sends, copied next to the tests.</summary>
    private static readonly byte[] _Jpeg = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "placeholder.jpg"));

    [Fact]
    public void SnapshotReturnsTheDeviceImageAndCrosshair()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // The job's Result is cast to SnapshotImage, so a reply of any other type fails here with
        // an InvalidCastException.
        SnapshotImage image = (SnapshotImage)DeviceSession.Ok(s.Sensor.Snapshot(ImageResolution.Normal)).Result;
        Assert.Equal(_Jpeg, image.Data);
        // The stand-in's crosshair is the centre of its 640 x 480 image.
        Assert.Equal(320, image.Crosshair.X);
        Assert.Equal(240, image.Crosshair.Y);
        // The direction must equal the device's own angles exactly, with no tolerance.
        Assert.Equal(s.Device.Hz, image.Direction.Hz);
        Assert.Equal(s.Device.V, image.Direction.V);
      }
    }

    [Fact]
    public void LiveImageFramesCarryTheDirectionUntilDisabled()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // Turning to Hz 1.0 and V 1.2 first gives the frames a known direction, so the later check
        // on 1.0 cannot pass by matching the start angle of 0.
        DeviceSession.Ok(s.Sensor.PositionAbsolute(1.0, 1.2));
        ManualResetEventSlim frame = new ManualResetEventSlim();
        SensorDirection direction = null;
        byte[] buffer = null;
        int size = 0;
        // The handler may run on another thread; it copies the frame's direction and buffer into
        // the locals before it sets the event, so they are filled once Wait returns true.
        s.Sensor.LiveImage.LiveImageChanged += (image, d) =>
        {
          Point crosshair;
          VerticalAxisFace face;
          image.Get(out direction, out crosshair, out face, out buffer, out size);
          frame.Set();
        };
        DeviceSession.Ok(s.Sensor.EnableLiveImage());
        // Enabling switches the device's image mode to 'R'; disabling sets it back to 'S'.
        Assert.Equal('R', s.Device.ImageMode);
        Assert.True(frame.Wait(5000));
        Assert.Equal(s.Device.Hz, direction.Hz);
        Assert.Equal(s.Device.V, direction.V);
        Assert.Equal(1.0, direction.Hz, 6);
        // Only the first size bytes of buffer belong to the frame, so the buffer is sliced before
        // it is compared with the JPEG.
        Assert.Equal(_Jpeg, buffer.AsSpan(0, size).ToArray());

        DeviceSession.Ok(s.Sensor.DisableLiveImage());
        Assert.Equal('S', s.Device.ImageMode);
        // Reset clears the event set by earlier frames; any frame arriving within 500 ms after
        // DisableLiveImage would set it again and fail the test.
        frame.Reset();
        Assert.False(frame.Wait(500));
      }
    }

    [Fact]
    public void ImageRingIndexCountsFromTheWritePositionForWritesAndReads()
    {
      // The setter and the getter must map index 0 to the same slot, counted from the write
      // position, so "b" replaces "a" and reads back as "b".
      RingBuf<string> ring = new RingBuf<string>(3, 0);
      ring.Put("a");
      ring[0] = "b";
      Assert.Equal("b", ring[0]);
    }
  }
}
