using Json;
using Plugin.FileEditor.Support;

namespace Plugin.FileEditor
{
  /// <summary>
  /// The plug-in of the file editor's helpers: icons of file extensions and the download of a
  /// site's file to a local file.
  /// </summary>
  public class FileEditor : ISBISPlugin
  {
    public FileEditor(JsonObject Params)
    {
    }

    public string GetIconList(string extensions)
    {
      return FileDownloader.GetIconList(extensions);
    }

    public void Download(string url, string sid, string method_name, string method_params, string local_file_name)
    {
      FileDownloader.Download(url, sid, method_name, method_params, local_file_name);
    }
  }
}
