using System;
using System.Collections.Generic;
using Microsoft.Psi.Audio;

namespace VideoLibrary
{
/// <summary>
/// Wraps one WASAPI render endpoint for float PCM playback. Start must succeed before AppendAudio
/// or Reset do anything; every call made in the wrong state is logged and ignored rather than
/// thrown.
/// </summary>
public class TAudioPlayer : IDisposable
  {
  /// <summary>
  /// Read-only view of a device entry, so callers can pick an output device without referencing the
  /// Psi audio types directly.
  /// </summary>
  public class TDeviceDescr
    {
    Microsoft.Psi.Audio.TDeviceDescr pDeviceDescr;

    public TDeviceDescr(Microsoft.Psi.Audio.TDeviceDescr pDeviceDescr)
      {
      this.pDeviceDescr= pDeviceDescr;
      }

    public string Descr
      {
      get { return pDeviceDescr.sDescription; }
      }

    public string ID
      {
      get { return pDeviceDescr.sID; }
      }

    public bool Default
      {
      get { return pDeviceDescr.bDefault; }
      }
    }


  // flag: Has Dispose already been called?
  bool bDisposed = false;
  string sDeviceID;
  WasapiRender pWasapiRender;
  bool bCanUse;
  int iSampleRate;
  int iChannels;

  /// <summary>
  /// The device is opened here, but rendering starts only in Start, where the float format is built
  /// from iSampleRate and iChannels. Those values must match the buffers later passed to
  /// AppendAudio.
  /// </summary>
  public TAudioPlayer(string sDeviceID, int iSampleRate, int iChannels)
    {
    using(new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      this.sDeviceID= sDeviceID;
      this.iSampleRate= iSampleRate;
      this.iChannels= iChannels;

      pWasapiRender= new WasapiRender();
      pWasapiRender.Initialize(null, sDeviceID);      
      // Set only after Initialize returns, so an exception from Initialize leaves no half-usable
      // player behind.
      bCanUse= true;
      } 
    }


  // Use C# destructor syntax for finalization code.
  // This destructor will run only if the Dispose method
  // does not get called.
  // It gives your base class the opportunity to finalize.
  // Do not provide destructors in types derived from this class.
  ~TAudioPlayer()
    {
    using(new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      // Do not re-create Dispose clean-up code here.
      // Calling Dispose(false) is optimal in terms of
      // readability and maintainability.
      Dispose(false);
      }
    }

  public void Dispose()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      Dispose(true);
      // This object will be cleaned up by the Dispose method.
      // Therefore, you should call GC.SupressFinalize to
      // take this object off the finalization queue
      // and prevent finalization code for this object
      // from executing a second time.
      GC.SuppressFinalize(this);
      }
    }

  // This method frees the native audio render object
  void FreeNativeObjects()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      // release native PsiAudio objects
      // native objects could exist even if managed objects haven't been initialised
      if (pWasapiRender != null)
        {
        // Nulled after disposal so a second Dispose or the finalizer does not dispose the renderer
        // again.
        pWasapiRender.Dispose();
        pWasapiRender= null;
        }
      }
    }


  protected virtual void Dispose(bool bDisposing)
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      // Check to see if Dispose has already been called.
      if (!this.bDisposed)
        {
        //released native objects
        FreeNativeObjects();
        bDisposed = true;
        }
      }
    }


  /// <summary>
  /// Builds a fresh list on each call, so the device set reflects what is connected at the time of
  /// the call.
  /// </summary>
  public static List<TDeviceDescr> GetDevices()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {  
      List<TDeviceDescr> listResult= new List<TDeviceDescr>();
      foreach (Microsoft.Psi.Audio.TDeviceDescr pDeviceDescr in DeviceUtil.GetDevices())
        {
        listResult.Add(new TDeviceDescr(pDeviceDescr));
        }
      return listResult;
      }
    }


  public bool CanUse
    {
    get { return bCanUse; }
    }


  bool bIsStarted= false;
  /// <summary>
  /// Calling Start twice is logged and ignored; it must be paired with Stop before it can be called
  /// again.
  /// </summary>
  public void Start()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      if (!bCanUse)
        {
        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bCanUse is false");
        return;
        }

      if (bIsStarted)
        {
        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bIsStarted is true");
        return;
        }

      // The render format is always IEEE float, so AppendAudio buffers must hold 32-bit float
      // samples interleaved across iChannels.
      this.pWasapiRender.StartRendering(3, 20, 1, Microsoft.Psi.Audio.WaveFormat.CreateIeeeFloat(iSampleRate, iChannels));
      bIsStarted= true;
      }
    }


  public void Stop()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      if (!bCanUse)
        {
        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bCanUse is false");
        return;
        }

      if (!bIsStarted)
        {
        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bIsStarted is false");
        return;
        }

      this.pWasapiRender.StopRendering();
      bIsStarted= false;
      }
    }


  /// <summary>
  /// Allowed only while started. The effect on already queued audio is left to the renderer.
  /// </summary>
  public void Reset()
    {
    using (new LogAuto(System.Reflection.MethodBase.GetCurrentMethod()))
      {
      if (!bCanUse)
        {
        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bCanUse is false");
        return;
        }

      if (!bIsStarted)
        {
        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bIsStarted is false");
        return;
        }

      pWasapiRender.Reset();
      }
    }
    

  /// <summary>
  /// Buffers appended before Start are dropped with an error, not queued for later. Unlike the
  /// other methods, this one is not wrapped in LogAuto, likely because it runs once per decoded
  /// frame.
  /// </summary>
  public void AppendAudio(byte[] audioBuffer, bool overwritePending = false)
    {
    if (!bCanUse)
      {
      BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bCanUse is false");
      return;
      }

    if (!bIsStarted)
      {
      BBLogLibraryCore.BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "bIsStarted is false");
      return;
      }

    this.pWasapiRender.AppendAudio(audioBuffer, overwritePending);
    }
  }
}
