/*
 * Takes live-image datagrams and decodes a big-endian header holding four sensor angles, a
 * crosshair position and an orientation flag. The image bytes that follow the header are copied
 * into one of two preallocated 65536-byte slots of a ring buffer, and LiveImageChanged is raised.
 * Set and Get both lock the instance, so a reader never sees the header fields from one frame with
 * the image from another. An event is raised only when no earlier one is still waiting for Get, so
 * a client that never calls Get gets one event while frames keep being stored. Dispose releases
 * only the memory stream.
 */
using System;
using System.IO;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
   internal class LiveImage : ILiveImage, IDisposable
   {
      #region EVENTS

      /// <summary>
      /// The event is raised from inside Set while the instance lock is held, so handlers run on
      /// the thread that called Set.
      /// </summary>
      public event LiveImageChangedHandler LiveImageChanged;

      #endregion

      #region PUBLIC METHODS

      public LiveImage()
      {
         // This creates two slots with a write timeout of 1, and each slot is given its full-size
         // array up front, so storing a frame never allocates.
         InitImageBuffers(2,1);
         _MemoryStream = new MemoryStream(IMAGE_BUFFER_SIZE);
         _Direction = new SensorDirection();
      }

      public void Dispose()
      {
         Dispose(true);
	      GC.SuppressFinalize(this); 
      }

      /// <summary>
      /// Unmarshal throws before any field is written, so a rejected packet leaves the previously
      /// stored frame and header unchanged. The exception reaches the caller.
      /// </summary>
      public void Set(byte[] p_RawData, int p_Size)
      {
         lock( this )
         {
            Unmarshal(p_RawData,p_Size);
         }
      }

      /// <summary>
      /// The returned buffer is the slot's own 65536-byte array, not a copy, and only its first
      /// bufferSize bytes belong to the frame.
      /// </summary>
      public void Get( out SensorDirection direction, out Point crosshair, out VerticalAxisFace orientation,
         out byte[] buffer, out int bufferSize)
      {
         lock( this )
         {
            direction = _Direction.Clone();
            crosshair = _Crosshair;
            // Zero maps to One, and every other value maps to Two.
            orientation = (_Orientation == 0) ? 
               VerticalAxisFace.One : VerticalAxisFace.Two;
            ImageData imageData = _Images.Get();
            buffer = imageData.Data;
            bufferSize = imageData.DataSize;
            // Clearing these flags re-arms notification, so the next Set raises LiveImageChanged
            // again.
            _GetPending = false;
            _PendingCounter = 0;
         }
      }

      #endregion

      #region INTERNAL METHODS

      //--------------------------------------------------------------
      // unmarshal live image data from datagram packet
      //--------------------------------------------------------------
      
      private void Unmarshal(byte[] p_Datagram, int p_Size)
      {
          // The header is four doubles and three shorts (32 + 6 = 38 bytes), padded to
          // UDP_HEADER_SIZE (64 bytes), so any packet shorter than the header is rejected.
          if (p_Datagram != null && p_Size >= Definitions.UDP_HEADER_SIZE && p_Size <= p_Datagram.Length)
          {
              int index = 0;
              // The fields are read in a fixed order, and index advances 8 bytes per double and
              // then 2 bytes per short.
              double hz = UnmarshalDouble(p_Datagram, ref index);
              double v = UnmarshalDouble(p_Datagram, ref index);
              double nhz = UnmarshalDouble(p_Datagram, ref index);
              double nv = UnmarshalDouble(p_Datagram, ref index);
              short cx = UnmarshalShort(p_Datagram, ref index);
              short cy = UnmarshalShort(p_Datagram, ref index);
              short ortn = UnmarshalShort(p_Datagram, ref index);
              // The image follows the padded header, so a packet of p_Size 1064 gives imageSize 1000.
              int imageSize = p_Size - Definitions.UDP_HEADER_SIZE;
              if (imageSize > IMAGE_BUFFER_SIZE || Definitions.UDP_HEADER_SIZE + imageSize > p_Datagram.Length)
              {
                  throw new ExceptionInvalidParameter();
              }
              Set(hz, v, nhz, nv, cx, cy, ortn,
                 p_Datagram, Definitions.UDP_HEADER_SIZE, imageSize);
          }
          else
          {
              throw new ExceptionInvalidParameter();
          }
      }

      //--------------------------------------------------------------
      // Unmarshal double from datagram
      //--------------------------------------------------------------
      
      private double UnmarshalDouble(byte[] p_Datagram, ref int p_Index)
      {
         byte[] tmpBuf = new byte[sizeof(double)];
         Array.Copy(p_Datagram,p_Index,tmpBuf,0,sizeof(double));
         // Reversing on little-endian hosts turns the network byte order into host order before
         // conversion.
         if (BitConverter.IsLittleEndian)
         {
            Array.Reverse(tmpBuf);
         }
         p_Index += 8;
         return BitConverter.ToDouble(tmpBuf,0);
      }

      //--------------------------------------------------------------
      // Unmarshal short from datagram in network byte order
      //--------------------------------------------------------------

      private short UnmarshalShort(byte[] p_Datagram, ref int p_Index)
      {
         byte[] tmpBuf = new byte[sizeof(short)];
         Array.Copy(p_Datagram,p_Index,tmpBuf,0,sizeof(short));
         // For example, the bytes 0x01 0x02 become 0x02 0x01 on a little-endian host and decode to
         // 258.
         if (BitConverter.IsLittleEndian)
         {
            Array.Reverse(tmpBuf);
         }
         p_Index += 2;
         return BitConverter.ToInt16(tmpBuf,0);
      }

      //--------------------------------------------------------------
      // Initialize circular buffers and other resources needed
      // for storing image data. 
      //--------------------------------------------------------------

      private void InitImageBuffers(int p_NoOfBuffers, int p_WriteTimout)
      {
         // Every slot is filled here, so NextWritable in Set always hands back an ImageData with a
         // full-size array.
         _Images = new RingBuf<ImageData>(p_NoOfBuffers,p_WriteTimout);
         for (int i = 0; i < p_NoOfBuffers; i++)
         {
            _Images[i] = new ImageData(IMAGE_BUFFER_SIZE);
         }
      }

      //--------------------------------------------------------------
      // Notify client software only when the last notify has been
      // serviced.
      //--------------------------------------------------------------
      
      private void NotifyWhenGetNotPending()
      {
          // With three Sets and no Get in between, only the first one raises the event, and
          // _PendingCounter ends at 3.
          if (!_GetPending)
          {
              _GetPending = true;
              Notify();
          }
          _PendingCounter++; // notify not completed, increase counter
      }

      //--------------------------------------------------------------
      // Notify client software based on last set image data
      //--------------------------------------------------------------
      
      private void Notify()
      {
         if (LiveImageChanged != null)
         {
            // Handlers receive _Direction.Clone() instead of the _Direction instance itself, which
            // every later Set overwrites in place.
            LiveImageChanged(this,_Direction.Clone());
         }
      }

      //--------------------------------------------------------------
      // Set live image data to stream
      //--------------------------------------------------------------
      
      private void Set(double p_Hz, double p_V, double p_NiHz, double p_NiV,
         short p_X, short p_Y, short p_Orientation,
         byte[] p_ImageBuffer, int p_StartIndex, int p_Size)
      {
         // The header fields are overwritten in place, so they always describe the most recently
         // stored frame.
         _Direction.Hz = p_Hz;
         _Direction.V = p_V;
         _Direction.NiHz = p_NiHz;
         _Direction.NiV = p_NiV;
         _Crosshair.X = p_X;
         _Crosshair.Y = p_Y;
         _Orientation = p_Orientation;
         ImageData imageBuf = _Images.NextWritable();
         // Unmarshal has already limited p_Size to IMAGE_BUFFER_SIZE, so the copy fits the slot.
         // DataSize records how much of the array is valid.
         Array.Copy(p_ImageBuffer,p_StartIndex,imageBuf.Data,0,p_Size);
         imageBuf.DataSize = p_Size;
         _Images.Put(imageBuf);
         NotifyWhenGetNotPending();
      }

      #endregion

      #region IDISPOSABLE

      private void Dispose(bool p_Disposing)
	   {
		   // A second call to Dispose does nothing. Called with false, this only sets the flag and
		   // leaves the stream alone.
		   if (!_Disposed)
		   {
			   if (p_Disposing)
			   {
				   _MemoryStream.Dispose();
                   _MemoryStream = null;
			   }

			   _Disposed = true;
		   }
	   }

      #endregion

      #region INTERNAL TYPES AND VARIABLES

      /// <summary>
      /// This counts the Sets made since the last Get. Get resets it to zero.
      /// </summary>
      private int _PendingCounter;
      private bool _Disposed;

      //---{ Values of latest image header read }-------------
      private readonly SensorDirection _Direction;
      private Point _Crosshair;
      private int _Orientation;
      /// <summary>
      /// This is true from the first notification until the next Get, and while it is true, further
      /// Sets raise no event.
      /// </summary>
      private bool _GetPending;

      //---{ Circular buffer for image messages }-------------
      private RingBuf<ImageData> _Images;

      private MemoryStream _MemoryStream;

      // image buffer size
      private const int IMAGE_BUFFER_SIZE = 65536;

      /// <summary>
      /// This pairs a fixed-capacity array with the number of bytes in it that belong to the
      /// current frame.
      /// </summary>
      private class ImageData
      {
         private byte[] _Data;
         private int _ValidDataSize;

         public byte[] Data
         {
            get { return _Data; }
            set { _Data = value; }
         }

         public int DataSize
         {
            get { return _ValidDataSize; }
            set { _ValidDataSize = value; }
         }

         public ImageData(int p_BufferSize)
         {
            _Data = new byte[p_BufferSize]; 
            _ValidDataSize = 0;
         }        
      }

      #endregion
   }
}
