using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text.Parsing;
using RobotStudio.UI.Rapid.IODataEditor;
using Xunit;

// VmIODataEditor and VmIOSignal do not load under Mono: VmIODataEditor has fields of the WPF type
// Visibility, and VmIOSignal a field of type VmIODataEditor. So only the parser runs here.
public class IODataEditorTests
{
  // The editor-control stand-in has the node interface only; this is a node as CfgGrammar's
  // tree builders make it.
  private class Node : IAstNode
  {
    public Node(string value, params IAstNode[] children)
    {
      Value = value;
      Children = children.ToList();
    }

    public string Value { get; }
    public IList<IAstNode> Children { get; }
    public bool HasChildren => Children.Count > 0;
    public int? StartOffset => null;
    public int? EndOffset => null;
    public int Length => 0;
  }

  private static Node Attrib(string name, params string[] elements)
  {
    Node value = elements.Length == 0 ? null : new Node("Value", elements.Select(e => new Node(e)).ToArray());
    return new Node("Attrib", new Node(name), value);
  }

  [Fact]
  public void ParseReadsAnEioInstanceIntoItsAttributes()
  {
    // -Name "di1" -SignalType "DI" -Device "d651" -DeviceMap "0" -FiltAct 5,10 -Access All -Invert
    var instance = new Node("Instance",
      Attrib("Name", "\"di1\""),
      Attrib("SignalType", "\"DI\""),
      Attrib("Device", "\"d651\""),
      Attrib("DeviceMap", "\"0\""),
      Attrib("FiltAct", "5", "10"),
      Attrib("Access", "All"),
      Attrib("Invert"));

    var values = CfgInstanceParser.Parse(instance);

    Assert.Equal(new Dictionary<string, string>
    {
      { "Name", "di1" },
      { "SignalType", "DI" },
      { "Device", "d651" },
      { "DeviceMap", "0" },
      { "FiltAct", "5,10" },
      { "Access", "All" },
      { "Invert", "" },
    }, values);
  }
}
