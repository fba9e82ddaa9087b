/*
 * Tags the value expressions of persistent data declarations in a RAPID code document. The
 * constructor subscribes to parse-data changes; once a parse yields a DOM and the task context has
 * a controller connection, the tagger reports that the whole parsed snapshot's tags changed.
 * GetTags then maps each persistent value's offsets from the parsed snapshot onto the requested
 * snapshot and yields those that overlap the requested ranges. OnClosed sets the closed flag and
 * unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Text.Parsing;
using System.Linq;
using ActiproSoftware.Text.Tagging;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
  public class PersDataTagger : TaggerBase<PersDataTag>
  {
    /// <summary>
    /// Set only by OnClosed, and it ends the Scan loop.
    /// </summary>
    private bool _closed = false;

    public PersDataTagger(ICodeDocument document) : base("PersDataTagger", null, document, true)
    {
      document.ParseDataChanged += this.Document_ParseDataChanged;
      Scan(document);
    }


    /// <summary>
    /// Waits in one-second steps until _closed is set; because it is async void, the constructor
    /// starts it without waiting.
    /// </summary>
    async void Scan(ICodeDocument document)
    {
      do
      {

        await Task.Delay(1000);
      }
      while (!_closed);
    }

    protected override void OnClosed()
    {
      _closed = true;
      Document.ParseDataChanged -= this.Document_ParseDataChanged;
      base.OnClosed();
    }


    void Document_ParseDataChanged(object sender, ParseDataPropertyChangedEventArgs e)
    {
      var pd = Document.ParseData as RapidParseData;
      if (pd != null && pd.DomDocument != null)
      {
        var rapidTaskContext = Document.RapidTaskContext();
        // Without a controller connection, parse changes raise no TagsChanged, so tags are not
        // refreshed.
        if (rapidTaskContext.RobControllerConnection != null)
        {
          this.OnTagsChanged(new TagsChangedEventArgs(pd.Snapshot.SnapshotRange));
        }
      }
    }




    public override IEnumerable<TagSnapshotRange<PersDataTag>> GetTags(NormalizedTextSnapshotRangeCollection snapshotRanges, object parameter)
    {
      // Die if document parse data is not available
      if (snapshotRanges == null)
        yield break;

      var pd = Document.ParseData as RapidParseData;
      if (pd == null || pd.DomDocument == null)
        yield break;

      foreach (var snapshotRange in snapshotRanges)
      {
        if (snapshotRange.IsZeroLength)
        {
          continue; // We're not interested in empty ranges
        }

        // Every module declaration is checked for each range, so the work grows with ranges times
        // declarations.
        foreach (var data in pd.DomDocument.Module.DataDeclarations)
        {
          if ((data.Symbol.Kind == RapidSymbolDataDeclarationKind.Persistent || data.Symbol.Kind == RapidSymbolDataDeclarationKind.StaticVariablePersistent) && data.Value != null && data.Value.AstNode != null)
          {
            // With Negative tracking, text inserted exactly at an offset falls after it, so the
            // offset stays put.
            int persStartOffset = new TextSnapshotOffset(pd.Snapshot, (int)data.Value.AstNode.StartOffset).TranslateTo(snapshotRange.Snapshot, TextOffsetTrackingMode.Negative).Offset;
            int persEndOffset = new TextSnapshotOffset(pd.Snapshot, (int)data.Value.AstNode.EndOffset).TranslateTo(snapshotRange.Snapshot, TextOffsetTrackingMode.Negative).Offset;
            // A value that only starts, only ends or runs across the range still gets a tag.
            if (persStartOffset < snapshotRange.EndOffset && persEndOffset >= snapshotRange.StartOffset)
            {
              PersDataTag perstag = new PersDataTag(data);
              // The span length is end minus start; a value at 10 to 15 gives a length of 5.
              TagSnapshotRange<PersDataTag> tag = new TagSnapshotRange<PersDataTag>(TextSnapshotRange.FromSpan(snapshotRange.Snapshot, persStartOffset, persEndOffset - persStartOffset), perstag);
              yield return tag;
            }
          }
        }
      }
    }
  }
}
