using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;

using SharpDX.DXGI;
using SharpDX.Direct3D11;
using SharpDX;

using System.Diagnostics;

namespace LiveServer
{
    /// <summary>
    /// Producers store a frame in data under lock(this), set frameIndex to 0 and pulse. GetOneFrame
    /// copies it out and resets frameIndex to -1.
    /// </summary>
    public abstract class CaptureScreen
    {
        protected int width = 0;
        protected int height = 0;
        protected int stride = 0;
        protected int bitsPerPixel = 0;
        protected bool alive;

        public abstract Boolean GetOneFrame(out int width, out int height, byte[] screenData, out int stride, out int bitsPerPixel, out int frameIndex);  //外部调用者会调用此方法
        public abstract void Start();
        public abstract void Stop();

        public int frameRate { get; set; }

        /// <summary>
        /// Frames needing more bytes than this are dropped. 16384000 is exactly 2560 x 1600 x 4
        /// bytes.
        /// </summary>
        protected byte[] data = new byte[16384000];

        /// <summary>
        /// -1 means no unread frame is waiting.
        /// </summary>
        protected int frameIndex = -1;
    }

    public class GDICaptureScreen : CaptureScreen
    {
        #region CaptureScreen Members

        /// <summary>
        /// Waits once, up to 300 ms, for a frame. On timeout every out value is -1 and false is
        /// returned. screenData must hold at least stride * height bytes.
        /// </summary>
        public override bool GetOneFrame(out int width, out int height, byte[] screenData, out int stride, out int bitsPerPixel, out int frameIndex)
        {
            lock (this)
            {
                if (this.frameIndex == -1)
                {
                    if (Monitor.Wait(this, 300) == false)
                    {
                        width = -1;
                        height = -1;
                        frameIndex = -1;
                        bitsPerPixel = -1;
                        stride = -1;
                        return false;
                    }
                }
                width = this.width;
                height = this.height;
                frameIndex = this.frameIndex;
                // Always 24 because LockBits below requests Format24bppRgb.
                bitsPerPixel = 24;
                stride = this.stride;
                Array.Copy(data, screenData, stride * height);
                this.frameIndex = -1;
            }
            
            return true;
        }

        public override void Start()
        {
            // A 1x1 placeholder makes the first capture see a size mismatch and allocate a
            // screen-sized bitmap.
            screenImg = new System.Drawing.Bitmap(1, 1);
            graphScreenImg = System.Drawing.Graphics.FromImage(screenImg);

            alive = true;

            captureThread = new Thread(new ThreadStart(ThreadProc));
            captureThread.Name = "Screen Capture Thread";
            captureThread.Start();
        }

        public override void Stop()
        {
            // This only clears the flag. The thread ends after its current pass, including any
            // sleep, and it is not joined.
            alive = false;
        }

        private void ThreadProc()
        {
            {
                Stopwatch stopW = new Stopwatch();
                while (alive)
                {

                    long elapseMs = 50;

                    if (Globals.hasClients)
                    {
                        // 1000 / 30 is 33 ms by integer division, about 30 frames per second.
                        // Without clients it captures once a second.
                        elapseMs = 1000/ 30;
                    }
                    else
                    { 
                        elapseMs = 1000;
                    }
                    stopW.Restart();
                    // A failed capture skips the sleep, so the next attempt follows at once.
                    if (GetNormalDesktopToBitmap())
                    {
                        stopW.Stop();
                        if (stopW.ElapsedMilliseconds < elapseMs)
                        {
                            Thread.Sleep((int)(elapseMs - stopW.ElapsedMilliseconds));
                        }
                    }
                }
            }
        }

        #endregion

        bool GetNormalDesktopToBitmap()
        {
            Screen screen = null;
            try
            {
                // Only the first entry of Screen.AllScreens is captured.
                screen = Screen.AllScreens[0];
            }
            catch (Exception)
            {
                return false;
            }

            // At 3 bytes per pixel, 1920 x 1080 needs 6220800 bytes.
            if (screen.Bounds.Size.Width * screen.Bounds.Size.Height * 3 > data.Length)
            {
                return false;
            }

            // The bitmap and its Graphics are recreated only when the screen size changes.
            if (screen.Bounds.Size != screenImg.Size)
            {
                graphScreenImg.Dispose();
                screenImg.Dispose();

                screenImg = new System.Drawing.Bitmap(screen.Bounds.Size.Width, screen.Bounds.Size.Height);
                graphScreenImg = System.Drawing.Graphics.FromImage(screenImg);
            }
            try
            {
                graphScreenImg.CopyFromScreen(screen.Bounds.X, screen.Bounds.Y, 0, 0, screen.Bounds.Size);
            }
            catch (Exception)
            {
                return false;
            }

            System.Drawing.Imaging.BitmapData bmpData = screenImg.LockBits(new System.Drawing.Rectangle(0, 0, screenImg.Width, screenImg.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);


            // Copying under the lock keeps a reader from seeing a half-written frame. Stride is
            // the locked row pitch, which may include padding.
            lock (this)
            {
                System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, data, 0, bmpData.Stride * screenImg.Height);
                stride = bmpData.Stride;
                width = screenImg.Width;
                height = screenImg.Height;
                frameIndex = 0;

                Monitor.Pulse(this);
            }

            screenImg.UnlockBits(bmpData);

            return true;
        }

        Thread captureThread;
        System.Drawing.Bitmap screenImg;
        System.Drawing.Graphics graphScreenImg;
    }
		
	public class DXGICaptureScreen : CaptureScreen
	{
		#region CaptureScreen Members

		public override bool GetOneFrame(out int width, out int height, byte[] screenData, out int stride, out int bitsPerPixel, out int frameIndex)
		{
			lock (this)
			{
				if (this.frameIndex == -1)
				{
					if (Monitor.Wait(this, 300) == false)
					{
						width = -1;
						height = -1;
						frameIndex = -1;
						bitsPerPixel = -1;
						stride = -1;
						return false;
					}
				}
                width = this.width;
                height = this.height;
				frameIndex = this.frameIndex;

                // Output rows are width * 3 rounded up to a multiple of 4. For width 1366, 4098
                // becomes 4100.
                if (width * 3 % 4 == 0)
                    stride = width * 3;
                else
                    stride = (width * 3 / 4 + 1) * 4;
                bitsPerPixel = 24;

                // Source rows are 4 bytes per pixel with the mapped pitch this.stride. They are
                // repacked into 3-byte rows of the computed stride, so screenData needs stride *
                // height bytes.
                RGBAtoRGB(data, screenData, width, height, this.stride, stride);
				this.frameIndex = -1;
			}

			return true;
		}

		public override void Start()
		{
			device = new SharpDX.Direct3D11.Device(SharpDX.Direct3D.DriverType.Hardware);
			factory = new Factory1();

			// The first adapter and its first output are used.
			Adapter1 adapter = factory.Adapters1[0];
			Output output = adapter.Outputs[0];
            this.output = new Output1(output.NativePointer);

			alive = true;

			captureThread = new Thread(new ThreadStart(ThreadProc));
			captureThread.Name = "DXGI Capture Screen";
			captureThread.Start();
		}

		public override void Stop()
		{
			alive = false;
		}

		void CreateScreenTexture()
		{
			texdes = new Texture2DDescription();

			// A CPU-readable staging texture is needed so the copied frame can be mapped for
			// reading.
			texdes.CpuAccessFlags = CpuAccessFlags.Read;
			texdes.BindFlags = BindFlags.None;
			texdes.Format = Format.B8G8R8A8_UNorm;
			// Sized from the output's desktop bounds. With Left 0 and Right 1920, the width is
			// 1920.
			texdes.Height = factory.Adapters1[0].Outputs[0].Description.DesktopBounds.Bottom - factory.Adapters1[0].Outputs[0].Description.DesktopBounds.Top;
			texdes.Width = factory.Adapters1[0].Outputs[0].Description.DesktopBounds.Right - factory.Adapters1[0].Outputs[0].Description.DesktopBounds.Left;
			texdes.OptionFlags = ResourceOptionFlags.None;
			texdes.MipLevels = 1;
			texdes.ArraySize = 1;
			texdes.SampleDescription.Count = 1;
			texdes.SampleDescription.Quality = 0;
			texdes.Usage = ResourceUsage.Staging;

			if (screenTexture != null)
			{
				screenTexture.Dispose();
			}
			screenTexture = new Texture2D(device, texdes);
		}

        bool AcquireNextFrame()
        {
            try
            {
                // If no new image arrives within 500 ms, false is returned without a frame.
                duplicatedOutput.AcquireNextFrame(500, out duplicateFrameInformation, out screenResource);
            }
            catch (SharpDXException e)
            {
                if (e.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Result.Code)
                {
                    return (false);
                }
                else if (e.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
                {
                    // After AccessLost the duplication is dropped, so the next
                    // CreateDuplicatedOutput recreates it and the texture.
                    duplicatedOutput.Dispose();
                    duplicatedOutput = null;
                }
                else
				{
                    // For other errors, any frame that might still be held is released before the
                    // next acquire.
                    try
                    {
                        duplicatedOutput.ReleaseFrame();
                    }
                    catch (SharpDXException)
                    {
                        // no frame was held, so there was none to release
                    }
                }
                return false;
            }
            return true;
        }

		const int numAdapter = 0;
		const int numOutput = 0;

		bool CreateDuplicatedOutput()
		{
			// An existing duplication is reused. A failed creation sleeps 35 ms so the loop does
			// not spin.
			if (duplicatedOutput != null)
			{
				return true;
			}

			try
			{
				duplicatedOutput = output.DuplicateOutput(device);
			}
			catch (SharpDXException)
			{
				duplicatedOutput = null;
				Thread.Sleep(35);
				return false;
			}

			// The texture is rebuilt with each new duplication, so its size follows the current
			// desktop bounds.
			CreateScreenTexture();

			return true;
		}

        void GetDesktopTextureToBuffer()
		{
			// With AccumulatedFrames 0 there is no new image. The buffer keeps the previous frame
			// and nothing is pulsed here.
			if(duplicateFrameInformation.AccumulatedFrames > 0)
			{
                using (SharpDX.Direct3D11.Resource frameResource = screenResource.QueryInterface<SharpDX.Direct3D11.Resource>())
                {
                    device.ImmediateContext.CopyResource(frameResource, screenTexture);
                }
                screenSurface = screenTexture.QueryInterface<Surface>();
                DataRectangle dataRect = screenSurface.Map(SharpDX.DXGI.MapFlags.Read, out dataStream);

				lock (this)
				{
					// A screen larger than the buffer gives no frame, as in GDICaptureScreen.
					if (dataStream.Length <= data.Length)
					{
						// The whole mapped stream is copied, padding included, and stride records
						// the row pitch for the later conversion.
						System.Runtime.InteropServices.Marshal.Copy(dataStream.DataPointer, data, 0, (Int32)dataStream.Length);
						width = texdes.Width;
						height = texdes.Height;
						stride = dataRect.Pitch;
						frameIndex = 0;

						Monitor.Pulse(this);
					}
				}

                dataStream.Close();
                screenSurface.Unmap();
                screenSurface.Dispose();
			}

            // The acquired resource is disposed whether or not an image was copied.
            screenResource.Dispose();
        }

		void ThreadProc()
		{
            {
                Stopwatch stopW = new Stopwatch();
                while (alive)
                {
                    stopW.Restart();
                    long elapseMs = 50;
                    
                    if (Globals.hasClients)
                    {
                        // frameRate must be nonzero while clients are connected. For example, 25
                        // gives 40 ms.
                        elapseMs = 1000 / frameRate;
                    }
                    else
                    { 
                        elapseMs = 500;
                    }					
					
					if (CreateDuplicatedOutput())
					{
						if (AcquireNextFrame())
						{
							GetDesktopTextureToBuffer();


							try
							{
								// Each acquired frame must be released before the next
								// AcquireNextFrame.
								duplicatedOutput.ReleaseFrame();
							}
							catch(SharpDXException e)
							{
								if (e.ResultCode.Code == SharpDX.DXGI.ResultCode.AccessLost.Result.Code)
								{
									duplicatedOutput.Dispose();
									duplicatedOutput = null;
								}
							}
						}
						else
						{
							lock (this)
							{
								// Marking a frame ready even without new content lets a waiting
								// reader take the previous buffer instead of timing out.
								frameIndex = 0;

								Monitor.Pulse(this);
							}
						}
						// The pacing sleep runs only when a duplication exists. A failed creation
						// has already slept 35 ms.
						stopW.Stop();
                        if (stopW.ElapsedMilliseconds < elapseMs)
                        {
                            Thread.Sleep((int)(elapseMs - stopW.ElapsedMilliseconds));
                        }
					}
				}
			}
		}

		#endregion

		[DllImport("PQAirScreenxvt.dll", EntryPoint = "PQEntry7")]
		public static extern void RGBAtoRGB(byte[] rgba, byte[] rgb, int width, int height, int RGBA_stride, int RGB_stride);

		// DirectX Capture Objects
		Thread captureThread;
		SharpDX.Direct3D11.Device device;
		Factory1 factory;
		Output1 output;

		Texture2DDescription texdes;
		Texture2D screenTexture;
		OutputDuplication duplicatedOutput;
		SharpDX.DXGI.Resource screenResource;
		DataStream dataStream;
		Surface screenSurface;
		OutputDuplicateFrameInformation duplicateFrameInformation;
	
	}
}
