/*
 * Tests the CFG parser, the instance parser and the outliner on a small EIO configuration.
 * CfgDocument builds the document. Types and Instance then walk its AST from the root's "Types"
 * node down to single instances, and CfgInstanceParser turns an instance into a name-to-value
 * dictionary. The first test checks the header, the types and instances, the text span of one
 * instance and the folds. The second appends a malformed line and checks that exactly one error is
 * reported while the earlier instances still parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.UI.Rapid;
using RobotStudio.UI.Rapid.IODataEditor;
using Xunit;

// VmIODataEditor and VmIOSignal do not load under Mono: VmIODataEditor has fields of the WPF type
// Visibility, and VmIOSignal a field of type VmIODataEditor. So only the parser runs here, on a
// document of the CFG language.
public class IODataEditorTests
{
  /// <summary>
  /// Two type sections: the device type has one instance and the signal type has two. The first
  /// signal spans three physical lines joined by trailing backslashes, and "-Invert" is a flag with
  /// no value.
  /// </summary>
  private const string Eio =
    "EIO:CFG_1.0:6:1::\n" +
    "#\n" +
    "EIO_DEVICE:\n" +
    "\n" +
    "      -Name \"d651\" -VendorName \"Acme\" -Address 10\n" +
    "\n" +
    "#\n" +
    "EIO_SIGNAL:\n" +
    "\n" +
    "      -Name \"di1\" -SignalType \"DI\" \\\n" +
    "      -Device \"d651\" -DeviceMap \"0\" \\\n" +
    "      -FiltAct 5,10 -Access All -Invert\n" +
    "\n" +
    "      -Name \"do1\" -SignalType \"DO\" -Device \"d651\" -DeviceMap \"1\"\n";

  // CfgSyntaxLanguage needs WPF for its styles; this registers the same lexer, parser and outliner.
  private static CodeDocument CfgDocument(string text)
  {
    var language = new SyntaxLanguage("CfgLanguage");
    language.RegisterService<ILexer>(new CfgLexer());
    language.RegisterService<IParser>(new CfgParser());
    language.RegisterService<IOutliner>(new CfgOutliner());
    var document = new CodeDocument { Language = language };
    // The second test reads ParseData straight after this call without waiting.
    document.SetText(text);
    return document;
  }

  /// <summary>
  /// The root's "Types" child holds one node per type section in document order, so index 0 is
  /// EIO_DEVICE and index 1 is EIO_SIGNAL.
  /// </summary>
  private static IList<IAstNode> Types(ILLParseData parseData) => parseData.Ast.ChildNode("Types").Children;

  /// <summary>
  /// Index selects an instance within the type's "Instances" node, in document order.
  /// </summary>
  private static Dictionary<string, string> Instance(IAstNode type, int index) =>
    CfgInstanceParser.Parse(type.ChildNode("Instances").Children[index]);

  [Fact]
  public void CfgDocumentParsesIntoTypesInstancesAndFolds()
  {
    var document = CfgDocument(Eio);
    // Blocks on the task until parse data exists for the current snapshot; the two asserts below
    // tie it to the document and to the text just set.
    var parseData = (ILLParseData)document.WaitForCurrentParseData().Result;

    Assert.Same(document.ParseData, parseData);
    Assert.Same(document.CurrentSnapshot, parseData.Snapshot);
    Assert.Empty(parseData.Errors);
    // The root's first child holds the header line without its line break.
    Assert.Equal("EIO:CFG_1.0:6:1::", parseData.Ast.Children[0].Value);
    Assert.Equal(new[] { "Type", "Type" }, Types(parseData).Select(t => t.Value));
    Assert.Equal(new[] { "Instance", "Instance", "Instance" },
      Types(parseData).SelectMany(t => t.ChildNode("Instances").Children).Select(i => i.Value));

    IAstNode signals = Types(parseData)[1];
    Assert.Equal("EIO_SIGNAL", signals.ChildNode("TypeHdr").Children[0].Value);
    // The backslash continuations fold three lines into one instance, "5,10" stays a single value,
    // and the value-less flag maps to the empty string.
    Assert.Equal(new Dictionary<string, string>
    {
      { "Name", "di1" },
      { "SignalType", "DI" },
      { "Device", "d651" },
      { "DeviceMap", "0" },
      { "FiltAct", "5,10" },
      { "Access", "All" },
      { "Invert", "" },
    }, Instance(signals, 0));
    Assert.Equal("do1", Instance(signals, 1)["Name"]);
    Assert.Equal("d651", Instance(Types(parseData)[0], 0)["Name"]);

    // An instance spans its line and the line break after it, the text VmIODataEditor replaces.
    IAstNode do1 = signals.ChildNode("Instances").Children[1];
    // The span starts at the first dash, after the indent, and ends after the trailing "\n".
    Assert.Equal("-Name \"do1\" -SignalType \"DO\" -Device \"d651\" -DeviceMap \"1\"\n",
      Eio.Substring(do1.StartOffset.Value, do1.Length));

    // One fold per type, from its header line on.
    var source = new CfgOutliner().GetOutliningSource(document.CurrentSnapshot);
    // The ranges sit in the non-public _nodes list of the base class and are read by reflection;
    // this cast fails if that field's name or type differs.
    var folds = (List<KeyValuePair<TextSnapshotRange, OutliningNodeDefinition>>)typeof(RangeOutliningSourceBase)
      .GetField("_nodes", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(source);
    Assert.Equal(new[] { "EIO_DEVICE:", "EIO_SIGNAL:" }, folds.Select(f => f.Key.Text.Split('\n')[0]));
    // The last fold runs to the end of the text.
    Assert.Equal(Eio.Length, folds[1].Key.EndOffset);
  }

  [Fact]
  public void MalformedLineGivesAnErrorAndTheLinesBeforeStillParse()
  {
    var document = CfgDocument(Eio + "      -Name \"do2\" -SignalType ]\n");
    var parseData = (ILLParseData)document.ParseData;

    IParseError error = Assert.Single(parseData.Errors);
    Assert.Equal(15, error.PositionRange.FirstPosition.DisplayLine);
    // The message names the newline the parser expected at that point.
    Assert.Contains("newline", error.Message);
    Assert.Equal(2, Types(parseData).Count);
    // The malformed do2 line adds no instance, and both good signals still parse.
    Assert.Equal(new[] { "di1", "do1" },
      Types(parseData)[1].ChildNode("Instances").Children.Select(i => CfgInstanceParser.Parse(i)["Name"]));
  }
}
