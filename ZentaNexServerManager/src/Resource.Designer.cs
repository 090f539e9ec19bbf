namespace ZentaNexServerManager
{
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
  [System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal class Resource
  {
    private static global::System.Resources.ResourceManager resourceMan;
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resource()
    {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager
    {
      get
      {
        if (object.ReferenceEquals(resourceMan, null)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ZentaNexServerManager.Resource", typeof(Resource).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture
    {
      get
      {
        return resourceCulture;
      }
      set
      {
        resourceCulture = value;
      }
    }
    
    internal static string IDS_Description
    {
      get
      {
        return ResourceManager.GetString("IDS_Description", resourceCulture);
      }
    }
    
    internal static string IDS_Error
    {
      get
      {
        return ResourceManager.GetString("IDS_Error", resourceCulture);
      }
    }
    
    internal static string IDS_FailToStart
    {
      get
      {
        return ResourceManager.GetString("IDS_FailToStart", resourceCulture);
      }
    }
    
    internal static string IDS_FailToStop
    {
      get
      {
        return ResourceManager.GetString("IDS_FailToStop", resourceCulture);
      }
    }
    
    internal static string IDS_Name
    {
      get
      {
        return ResourceManager.GetString("IDS_Name", resourceCulture);
      }
    }
    
    internal static string IDS_ServiceNotInstall
    {
      get
      {
        return ResourceManager.GetString("IDS_ServiceNotInstall", resourceCulture);
      }
    }
    
    internal static string IDS_ServiceRunning
    {
      get
      {
        return ResourceManager.GetString("IDS_ServiceRunning", resourceCulture);
      }
    }
    
    internal static string IDS_ServiceStopped
    {
      get
      {
        return ResourceManager.GetString("IDS_ServiceStopped", resourceCulture);
      }
    }
    
    internal static string IDS_State
    {
      get
      {
        return ResourceManager.GetString("IDS_State", resourceCulture);
      }
    }
    
    internal static System.Drawing.Bitmap play_16
    {
      get
      {
        object obj = ResourceManager.GetObject("play_16", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }
    
    internal static System.Drawing.Bitmap refresh_16
    {
      get
      {
        object obj = ResourceManager.GetObject("refresh_16", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }
    
    internal static System.Drawing.Bitmap stop_16
    {
      get
      {
        object obj = ResourceManager.GetObject("stop_16", resourceCulture);
        return ((System.Drawing.Bitmap)(obj));
      }
    }
  }
}
