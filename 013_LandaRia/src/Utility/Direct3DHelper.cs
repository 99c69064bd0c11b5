/*
 * Draws a list of UiElement bitmaps as alpha-blended textured quads with SlimDX Direct3D 9 and
 * recovers from device loss. Each element carries an ElementInternals that holds its vertex buffer
 * and texture. RenderScreen builds it when an element is first seen or after a device reset,
 * refreshes it otherwise, and then draws every element as a four-vertex fan in list order. Element
 * rectangles are in hundredths of the screen and are mapped to pixels through the static
 * screenSize, zoomPercent, offsetX and offsetY, which the constructor and RELOAD_SETTINGS fill and
 * every Update reads. deviceInstance counts resets so that stale per-element resources can be
 * detected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices; // For PInvoke: Marshaling managed code to unmanaged code

using SlimDX;
using SlimDX.Direct3D9;
using System.Drawing;
using System.Drawing.Imaging;
using NorveRix;

namespace LandaRia.Utility
{
  public class Direct3DHelper : IEventNotification
  {
    #region Classes & Structs

    public class ElementOverrides
    {
        /// <summary>
        /// When width and height are both non-zero, this replaces the element's own rect for one
        /// Update; otherwise it is ignored.
        /// </summary>
        public RectangleF relativeRect = new RectangleF(0,0,0,0);
        /// <summary>
        /// Whenever an overrides object is set, this replaces the element's alpha, so leaving it at
        /// 0 puts 0 in the vertex alpha.
        /// </summary>
        public int alpha = 0;
    }
    #endregion
    
    // Required to zoom 
    public static float zoomPercent = 0;
    // Required to reposition the desktop due to overscan on TV's
    public static float offsetX = 0;
    /// <summary>
    /// offsetX and offsetY are in hundredths of the screen and are added after the zoom is applied.
    /// </summary>
    public static float offsetY = 0;
    
    private Device device;
    /// <summary>
    /// Increased after each reset; elements whose internals carry an older value are rebuilt.
    /// </summary>
    private int deviceInstance;
    /// <summary>
    /// Set when Present reports DeviceLost; the next RenderScreen checks the device before drawing.
    /// </summary>
    private bool deviceLost;
    private bool waitForVSync;

    /// <summary>
    /// Static so ElementInternals can map rectangles without a reference to this helper; the most
    /// recently constructed helper sets it.
    /// </summary>
    public static SizeF screenSize;

    public Direct3DHelper(IntPtr windowHandle, int width, int height)
    {
      #region Setup Direct3D
      
	  screenSize = new SizeF(width, height);
	  
	  SettingsHelper settings = SettingsHelper.GetInstance();
	  zoomPercent = settings.GetSetting("/Settings/General/Zoom", 0f);
	  offsetX = settings.GetSetting("/Settings/General/OffsetX", 0f);
	  offsetY = settings.GetSetting("/Settings/General/OffsetY", 0f);
	  waitForVSync = settings.GetSetting("/Settings/WaitForVSync", true);
	  
	  // VSync maps to presenting once per refresh, otherwise frames are presented immediately; the
	  // Reset calls later pass only the back buffer size.
	  PresentInterval presentInterval = PresentInterval.Immediate;
	  if (waitForVSync)
	  	presentInterval = PresentInterval.One;

      device = new Device(
        new Direct3D(),
        0,
        DeviceType.Hardware,
        windowHandle,
        CreateFlags.HardwareVertexProcessing,
        new PresentParameters[] { new PresentParameters {
            BackBufferWidth=width,
            BackBufferHeight=height,
            BackBufferCount=2,
            PresentationInterval=presentInterval,
            SwapEffect=SwapEffect.Flip,
          }
        });

      // Device state has to be set after creation and again after every Reset, because Reset
      // returns render states to their defaults.
      InitDevice(width, height);

      #endregion
      
      // From here on, SlimDX calls report failures through Result values rather than exceptions,
      // and the checks of TestCooperativeLevel, Reset and Present in RenderScreen depend on this;
      // device creation above can still throw.
      deviceLost = false;
      
	  // To stop D3D9 dropping and exception when we lose the device
      SlimDX.Configuration.ThrowOnError = false;	  
    
      // Registers for RELOAD_SETTINGS so zoom and offsets can change at run time.
      EventBus.GetInstance().AddListener(this);
	}

    public void Reinitialise()
    {
      // Resets the device, restores its state, then increases deviceInstance so every element
      // rebuilds its buffer and texture on its next RenderScreen.
      device.Reset(new PresentParameters { BackBufferWidth=(int)screenSize.Width, BackBufferHeight=(int)screenSize.Height});
      InitDevice((int)screenSize.Width, (int)screenSize.Height);
      deviceInstance++;
    }

    private void InitDevice(int width, int height)
    {    
      // The viewport covers the whole back buffer; lighting and depth testing are off and alpha
      // blending is on, since elements are flat pre-transformed quads layered in list order.
      device.Viewport = new Viewport(0, 0, width, height);
      device.SetRenderState(RenderState.Lighting, false);
      device.SetRenderState(RenderState.AlphaBlendEnable, true);
      device.SetRenderState(RenderState.SourceBlend, 5);
      device.SetRenderState(RenderState.DestinationBlend, 6);
      device.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.Modulate);
      device.SetRenderState(RenderState.CullMode, 1);
      device.SetRenderState(RenderState.Lighting, 0);
      device.SetRenderState(RenderState.AlphaBlendEnable, 1);
      device.SetRenderState(RenderState.SourceBlend, 5);
      device.SetRenderState(RenderState.DestinationBlend, 6);
      device.SetRenderState(RenderState.ZEnable, 0);
      device.SetSamplerState(0, SamplerState.AddressU, 3);
      device.SetSamplerState(0, SamplerState.AddressV, 3);
      device.SetSamplerState(0, SamplerState.MagFilter, 2);
      device.SetSamplerState(0, SamplerState.MinFilter, 2);
      device.SetSamplerState(0, SamplerState.MipFilter, 2);
    }

    public void RenderScreen(List<UiElement> renderList)
    {
      // Recovery from a lost device happens at the start of the next frame, not when the loss is
      // detected.
      if (deviceLost)
	    {
	      Result result = device.TestCooperativeLevel();
	      // Reset is attempted only once the device reports DeviceNotReset; if Reset fails the
	      // frame is dropped and deviceLost stays set, so the next call retries.
	      if (result == ResultCode.DeviceNotReset)
  	    {
            Result resetResult = device.Reset(new PresentParameters { BackBufferWidth=(int)screenSize.Width, BackBufferHeight=(int)screenSize.Height});
            if (resetResult != ResultCode.Success)
              return;
            InitDevice((int)screenSize.Width, (int)screenSize.Height);
            deviceInstance++;
  	    }
	      // Any other result clears the flag and drawing goes ahead.
	      deviceLost = false;
	    }

		// Update all the UiElement's internal representation
	  foreach (UiElement element in renderList)
	  {
	    // Internals are rebuilt when missing or built under an earlier deviceInstance, and the old
	    // ones are disposed first; otherwise Update refreshes the vertices and, when needed, the
	    // pixels, so every element is ready before BeginScene.
	    if (element.internals == null || ((ElementInternals)element.internals).deviceInstance != deviceInstance)
	    {
          if (element.internals != null)
          {
            ((ElementInternals)element.internals).Dispose();
            element.internals = null;
		  }
          element.internals = new ElementInternals(device,element,deviceInstance);
	    }
	    else
	    {
   	      ((ElementInternals)element.internals).Update(device);
   	    }
	  }
        
      // Each frame starts from black, so any area no element covers stays black.
      device.Clear(ClearFlags.ZBuffer|ClearFlags.Target, Color.Black, 1.0f, 0); 

      device.BeginScene();

	  // Elements draw in list order, so later ones blend over earlier ones.
	  foreach (UiElement element in renderList)
      {
        ElementInternals internals = (ElementInternals)element.internals;
	    device.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.Modulate);
	    device.SetTextureStageState(0, TextureStage.AlphaArg1, 2);
	    device.SetTextureStageState(0, TextureStage.AlphaArg2, 0);
	    device.SetTextureStageState(0, TextureStage.ColorArg1, 2);
	    device.SetTexture(0, internals.texture);
	    // A stride of 28 bytes matches Vertex2: a 16-byte Vector4, a 4-byte colour and an 8-byte
	    // Vector2.
	    device.SetStreamSource(0, internals.vertices, 0, 28);
	    // Pre-transformed position, then diffuse colour, then one texture coordinate pair, in the
	    // order of Vertex2's fields.
	    device.VertexFormat = VertexFormat.PositionRhw | VertexFormat.Texture1
	      | VertexFormat.Diffuse;

          // The fan turns four vertices into two triangles, (0,1,2) and (0,2,3), which together
          // cover the quad.
          device.DrawPrimitives(PrimitiveType.TriangleFan, 0, 2);
      }

      device.EndScene();

      Result result2 = device.Present();

      // On a lost device the method stops here, and the next call handles recovery.
      if (result2 == ResultCode.DeviceLost)
      {
        deviceLost = true;
        return;
      }

      if (result2 == ResultCode.DeviceNotReset)
      {
        device.Reset(new PresentParameters { BackBufferWidth=(int)screenSize.Width, BackBufferHeight=(int)screenSize.Height});
      }
      
    }
    
      /// <summary>
      /// Per-element GPU resources, tied to the deviceInstance they were created under.
      /// </summary>
      private class ElementInternals : IDisposable
      {
        private UiElement parent;

	    public VertexBuffer vertices; 
        public Texture texture;

        public Size originalBitmapSize;
        public int deviceInstance;
    
        public ElementInternals(Device device, UiElement parent, int deviceInstance)
        {
    	    this.parent = parent;
    	    this.deviceInstance = deviceInstance;
    	    
			// Holds TRIANGLESTRIP_BUFFERSIZE vertices of 28 bytes, 112 bytes in all, enough for
			// one quad; the Update call below fills it and creates the texture.
			vertices = new VertexBuffer(device, (28*TRIANGLESTRIP_BUFFERSIZE), Usage.WriteOnly, VertexFormat.None, Pool.Managed);

            Update(device);
	    }   

        /// <summary>
        /// This layout must stay in step with the stride and VertexFormat used in RenderScreen.
        /// </summary>
        struct Vertex2
        {
          public Vector4 Position;
          public uint Color;
          public Vector2 tx;
        }

        public unsafe void Update(Device device)
        {
      	  // Dispose sets vertices to null, so a disposed instance only logs here.
      	  if (vertices == null)
      	  {
      	    Logger.Debug("Attempt to used disposed UiElement...");
      	    return;
      	  }

          // Zoom narrows the range that 0 to 100 maps to and shifts it out by half the zoom: on a
          // 1280-wide screen with zoomPercent 10, the scale is 1280/90 ≈ 14.2 pixels per unit and
          // the shift is -64, so 0 maps to -64 and 100 to about 1358.
          float zoom = 0-zoomPercent; 
          float zoomedScreenWidth = 100+zoom;
          float zoomedScreenHeight = 100+zoom;
          // Each offset adds its value times screen width / 100 pixels; offsetX 2 on a 1280-wide
          // screen moves everything 25.6 pixels right.
          float bitmapOffsetX = screenSize.Width/100 * (zoom/2)+(offsetX*(screenSize.Width/100));
          float bitmapOffsetY = screenSize.Height/100 * (zoom/2)+(offsetY*(screenSize.Width/100));

          float normalisedBitmapWidth = (float)screenSize.Width / zoomedScreenWidth;

          float left   = bitmapOffsetX + (normalisedBitmapWidth * parent.rect.X);
          float right  = bitmapOffsetX + ((float)screenSize.Width / zoomedScreenWidth) * (parent.rect.X + parent.rect.Width);
          float top    = bitmapOffsetY + ((float)screenSize.Height / zoomedScreenHeight) * parent.rect.Y;
          float bottom = bitmapOffsetY + ((float)screenSize.Height / zoomedScreenHeight) * (parent.rect.Y + parent.rect.Height);

          // format AARRGGBB
          uint flags = (((uint)parent.alpha)<<24)|0xffffff;
          // Overrides take precedence over the element's own rect and alpha for this Update only;
          // they are cleared at the end, so a caller must set them again before each frame.
          if (parent.overrides != null)
          {
            ElementOverrides overrides = (ElementOverrides)parent.overrides;
          	if (overrides.relativeRect.Width!=0 && overrides.relativeRect.Height!=0)
          	{
	          left   = bitmapOffsetX + normalisedBitmapWidth * overrides.relativeRect.X;
	          right  = bitmapOffsetX + normalisedBitmapWidth * (overrides.relativeRect.X + overrides.relativeRect.Width);
	          top    = bitmapOffsetY + ((float)screenSize.Height / zoomedScreenHeight) * overrides.relativeRect.Y;
	          bottom = bitmapOffsetY + ((float)screenSize.Height / zoomedScreenHeight) * (overrides.relativeRect.Y + overrides.relativeRect.Height);
          	}

          	int alpha = overrides.alpha;
	        flags = (((uint)alpha)<<24)|0xffffff;
          }

          if (parent.name == "CoversView")
          	Logger.Debug("CoversView. Alpha:" + (flags >> 24));

          // Locking offset 0 with size 0 maps the whole buffer; the corners run top-left,
          // top-right, bottom-right, bottom-left, with texture coordinates 0 to 1 so the full
          // image fills the quad.
          DataStream data = vertices.Lock(0, 0, LockFlags.None);
          Vertex2[] verts = new Vertex2[4];
          verts[0] = new Vertex2() {
              Color = flags,
                Position = new Vector4(left, top, 0f, 1f),
                tx = new Vector2(0f, 0f)
          };
          verts[1] = new Vertex2() {
              Color = flags,
                Position = new Vector4(right, top, 0f, 1f),
                tx = new Vector2(1f, 0f)
          };
          verts[2] = new Vertex2() {
              Color = flags,
                Position = new Vector4(right, bottom, 0f, 1f),
                tx = new Vector2(1f, 1f)
          };
          verts[3] = new Vertex2() {
              Color = flags,
                Position = new Vector4(left, bottom, 0f, 1f),
                tx = new Vector2(0f, 1f)
          };
          data.WriteRange(verts);
          vertices.Unlock();

		  // A new texture is made only when none exists or the image size has changed; setting
		  // forceRefresh then makes sure the new texture receives its pixels.
		  if (originalBitmapSize!=parent.image.Size 
				|| texture==null)
		  {
			if(texture!=null)
			  {
			    texture.Dispose();
			    texture = null;
			  }

			originalBitmapSize = parent.image.Size;
		    texture = new Texture(device, parent.image.Width, parent.image.Height, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);

		    parent.forceRefresh = true;
		  }
		  
   		  // Pixels are copied only when forceRefresh is set; otherwise the texture keeps its
   		  // earlier contents.
   		  if (parent.forceRefresh)
   		  {
   		    // Lock the bits of the unmanaged source bitmap for reading.
      		BitmapData SourceData = parent.image.LockBits(new Rectangle(0, 0, originalBitmapSize.Width, originalBitmapSize.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
	     	IntPtr srcPtr = SourceData.Scan0;

      		// Lock the texture for writing
      		DataRectangle textureData = texture.LockRectangle(0, new Rectangle(0, 0, originalBitmapSize.Width, originalBitmapSize.Height), LockFlags.None);
	  		// The copy runs row by row, width×4 bytes each, honouring texture pitch and bitmap stride.
	  		int count = originalBitmapSize.Width*4;
	  		for (int y = 0; y < originalBitmapSize.Height; y++)
	  		{
	  		  // Both 32bpp ARGB formats store a pixel as four bytes in the same order, so each row
	  		  // copies without conversion, for example 400 bytes per row for a 100-pixel-wide
	  		  // image.
	  		  textureData.Data.Position = (long)y * textureData.Pitch;
	  		  textureData.Data.WriteRange(new IntPtr((byte*)srcPtr.ToPointer() + (long)y * SourceData.Stride), count);
	  		}
      		texture.UnlockRectangle(0);

      		// Unlock the Bitmap...
      		parent.image.UnlockBits(SourceData);
      		parent.forceRefresh = false;
   		  }

   		  parent.overrides = null;
      }

      /// <summary>
      /// RenderScreen calls this before rebuilding a stale element.
      /// </summary>
      public void Dispose()
      {
		            texture.Dispose();
		            texture = null;

		            vertices.Dispose();
		            vertices = null;
      }
  	}

    /// <summary>
    /// Vertex count of one element quad, used to size each vertex buffer.
    /// </summary>
    private const int TRIANGLESTRIP_BUFFERSIZE = 4;

    #region IEventNotification Members

    public void Notify(string eventName, object eventArg)
    {
		// Changes appear on the next frame, because Update recomputes every drawn element's
		// corners from these statics each time it runs.
		if (eventName == "RELOAD_SETTINGS")
		{
		  SettingsHelper settings = SettingsHelper.GetInstance();
		  zoomPercent = settings.GetSetting("/Settings/General/Zoom", 0f);
		  offsetX = settings.GetSetting("/Settings/General/OffsetX", 0f);
		  offsetY = settings.GetSetting("/Settings/General/OffsetY", 0f);
		  waitForVSync = settings.GetSetting("/Settings/WaitForVSync", true);
		}
    }
    #endregion
  }
}
