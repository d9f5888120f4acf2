/*
 * Recognises a help request: no arguments at all, or any of /?, /h or --help in any letter case.
 * Execute then returns false, so Program prints the usage example and sets exit code -1.
 */
using System;

namespace GaldeRa.Actions
{
  /// <summary>
  /// Действие вывода помощи
  /// </summary>
  public class Help_Action : GaldeRaAction
  {
    public override bool ActionExist(string[] args)
    {
      // Zero arguments count as help, so running the tool bare shows the install and uninstall
      // example.
      return args.Length == 0 || Array.Find(args, (c) =>
      { return c.ToLower() == "/?"; }) != null ||
      Array.Find(args, (c) =>
      { return c.ToLower() == "/h"; }) != null ||
      Array.Find(args, (c) =>
      { return c.ToLower() == "--help"; }) != null;
    }

    public override bool IsValid(string[] args)
    {
      return true;
    }

    public override bool Execute(string[] args, ref string message)
    {      
      // Returning false is what makes Main print GetExample and exit with -1.
      return false;
    }

    public override string GetExample()
    {
      return "Use flags '/i' (install) or '/u' (uninstall)";
    }
  }
}
