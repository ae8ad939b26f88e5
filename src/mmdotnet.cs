/*
 * Connects native I/O driver callbacks to managed code and keeps a synchronized table of names
 * bound to .NET objects. The constructor hands the native module delegates for the shared close,
 * read, write, initfrom and initto functions and for two open functions, then registers the
 * module. The open callbacks turn failures into an error message on the context. GetBoundObject
 * looks a name up in the model's bindings and then in the shared table. If the name is not bound,
 * it falls back to the longest bound dotted prefix and reads the rest through a ValueAccessor.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
namespace Mosel
{
  internal class mmDotNet
  {
    /// <summary>
    /// The delegates are held in fields so they stay reachable for as long as this instance lives,
    /// since native code keeps only their function pointers.
    /// </summary>
    private IODrv_Generic_Fcns ftbl_common; // util function pointers
    private DllImports.mm_iodrv_open ftbl_dotnetraw_open = null, ftbl_dotnet_open = null;
        
    private Hashtable bindings;
    internal unsafe mmDotNet()
    {
      bindings = Hashtable.Synchronized(new Hashtable());
      ftbl_common.close    = new DllImports.mm_iodrv_close(IODrv.close);
      ftbl_common.read     = new DllImports.mm_iodrv_sync(IODrv.read);
      ftbl_common.write    = new DllImports.mm_iodrv_sync(IODrv.write);
      ftbl_common.initfrom = new DllImports.mm_iodrv_initfrom(IODrv.initfrom);
      ftbl_common.initto   = new DllImports.mm_iodrv_initto(IODrv.initto);
      DllImports.mmdotnet_iodrvs_set_generic_function_pointers(ftbl_common.close, ftbl_common.read, 
        ftbl_common.write, ftbl_common.initfrom, ftbl_common.initto);
      ftbl_dotnetraw_open = new DllImports.mm_iodrv_open(OpenDotNetRaw);
      ftbl_dotnet_open = new DllImports.mm_iodrv_open(OpenDotNet);
      DllImports.mmdotnet_iodrvs_set_open_function_pointers(ftbl_dotnet_open, ftbl_dotnetraw_open);
      int error = DllImports.mmdotnet_register();
      if (error != 0)
        throw new XPRMException("FAILED to register mmdotnet module (mmdotnet_register returned value {0})", error);
    }



    /// <summary>
    /// Catches every exception so none escapes into the native caller; the message is set on ctx,
    /// and IntPtr.Zero reports the failure.
    /// </summary>
    private IntPtr OpenDotNet(IntPtr ctx, ref int mode, IntPtr pFname, ref int enc)
    {
      try 
      {
        string fname = AsUtf8.fromUtf8(pFname);
        return IODrv_DotNet.open(this, ctx, ref mode, fname).Pointer;
      }
      catch (System.Exception exc)
      {
        DllImports.XPRMnifct_setioerrmsg(ctx, exc.Message, 255);
        // Clears the silent bit in the caller's mode on failure, leaving the other mode bits untouched.
        mode &= ~DllImports.XPRM_F_SILENT;
        return IntPtr.Zero;
      }
    }
    private IntPtr OpenDotNetRaw(IntPtr ctx, ref int mode, IntPtr pFname, ref int enc)
    {
      try 
      {
        string fname = AsUtf8.fromUtf8(pFname);
        return IODrv_DotNetRaw.open(this, ctx, ref mode, fname).Pointer;
      }
      catch (System.Exception exc)
      {
        DllImports.XPRMnifct_setioerrmsg(ctx, exc.Message, 255);
        mode &= ~DllImports.XPRM_F_SILENT;
        return IntPtr.Zero;
      }
    }

    /// <summary>
    /// The native context yields a GCHandle pointer to the running XPRMModel, or zero, which gives
    /// null.
    /// </summary>
    internal XPRMModel GetCurrentModel(IntPtr ctx)
    {
      IntPtr curModel = DllImports.mmdotnet_get_mosel_debug_context(ctx);
      if( curModel == IntPtr.Zero )
        return null;
      else
        return (XPRMModel) GCHandle.FromIntPtr(curModel).Target;
    }

    internal void Bind(string name, Object obj)
    {
      bindings[name] = obj;
    }

    internal void Unbind(string name)
    {
      bindings.Remove(name);
    }

    /// <summary>
    /// A model's own binding shadows a shared one of the same name, and a stored null counts as
    /// unbound.
    /// </summary>
    private Object LookupBoundObjectByName(XPRMModel model, string name)
    {
      Object ret = null;
      if(model!=null)
        ret = model.bindings[name];
      if(ret==null)
        ret = bindings[name];
      
      return ret;
    }
    
    internal Object GetBoundObject(XPRMModel model, string name, out ValueAccessor acc)
    {
      Object ret = LookupBoundObjectByName(model, name);
      if(ret!=null)
      {
        acc = new ValueAccessor_This();
        return ret;
      }

      // ret==null -->try matching longest possible prefix
      string fieldSpcs = "";
      string path = name;
      string prependedFields = "";
      int splitPos = name.IndexOf('(');
      if(splitPos>-1)
      {
        fieldSpcs = name.Substring(splitPos);
        path = name.Substring(0,splitPos);
      }
      // Example: for "data.items.count(x)" with only "data" bound, the list "(x)" is set aside and
      // the loop strips "count" and then "items". The accessor is then built from "items.count(x)"
      // on the bound object.
      while( (ret=LookupBoundObjectByName(model, path))==null )
      {
        int dotPos = path.LastIndexOf('.');
        if(dotPos==-1)
          throw new XPRMException("The name '{0}' has not been bound to a .NET object using XPRM.Bind()", name);
        if(prependedFields.Length>0)
          prependedFields = path.Substring(dotPos+1)+'.'+prependedFields;
        else
          prependedFields = path.Substring(dotPos+1);
        path = path.Substring(0,dotPos);
      }

      acc = ValueAccessor.Create(ret, prependedFields+fieldSpcs);
      
      return ret;
    }

    internal Object GetBoundObject(XPRMModel model, string name)
    {
      ValueAccessor acc;
      Object ret = GetBoundObject(model, name, out acc);
      return acc.GetValue(ret);
    }
  }
}
