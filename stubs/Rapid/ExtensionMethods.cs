// Stand-in for the host's RAPID language service: extension methods on documents, snapshots and AST nodes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// A document keeps its id, task context and controller snapshot in its Properties, under
    /// "DocumentId" and the keys below.
    /// </summary>
    public static class ExtensionMethods
    {
        internal const string TaskContextKey = "RapidTaskContext";
        private const string ControllerSnapshotKey = "ControllerSnapshot";

        public static RapidTaskContext RapidTaskContext(this ITextDocument document)
        {
            return GetProperty(document, TaskContextKey) as RapidTaskContext;
        }

        public static string GetDocumentId(this ITextDocument document)
        {
            return GetProperty(document, "DocumentId") as string;
        }

        /// <summary>The module name on the controller: the document id without folder or extension.</summary>
        public static string GetControllerModuleName(this ITextDocument document)
        {
            string id = document.GetDocumentId();
            return id == null ? null : Path.GetFileNameWithoutExtension(id);
        }

        public static string GetModuleName(this ITextSnapshot snapshot)
        {
            return snapshot.Document.GetControllerModuleName();
        }

        /// <summary>The snapshot last synchronized with the controller, or null.</summary>
        public static ITextSnapshot GetControllerSnapshot(this ITextDocument document)
        {
            return GetProperty(document, ControllerSnapshotKey) as ITextSnapshot;
        }

        public static void SetControllerSnapshotToCurrent(this ITextDocument document)
        {
            document.Properties[ControllerSnapshotKey] = document.CurrentSnapshot;
        }

        /// <summary>The stand-in keeps no snapshot of the saved file.</summary>
        public static void SetDiskSnapshotToCurrent(this ITextDocument document)
        {
        }

        /// <summary>The first child whose value is the given name, or null.</summary>
        public static IAstNode ChildNode(this IAstNode node, string value)
        {
            return node.Children.FirstOrDefault(c => c.Value == value);
        }

        /// <summary>All nodes below this one, at any depth, whose value is the given name.</summary>
        public static IEnumerable<IAstNode> FindNodesRec(this IAstNode node, string value)
        {
            foreach (var child in node.Children)
            {
                if (child.Value == value)
                {
                    yield return child;
                }
                foreach (var found in child.FindNodesRec(value))
                {
                    yield return found;
                }
            }
        }

        /// <summary>The nodes from this node down to the innermost one that holds the offset.</summary>
        public static IEnumerable<IAstNode> TraverseTo(this IAstNode node, int offset)
        {
            while (node != null && node.StartOffset <= offset && offset <= node.EndOffset)
            {
                yield return node;
                node = node.Children.FirstOrDefault(c => c.StartOffset <= offset && offset <= c.EndOffset);
            }
        }

        private static object GetProperty(ITextDocument document, string key)
        {
            object value = null;
            document?.Properties.TryGetValue(key, out value);
            return value;
        }
    }
}

namespace RobotStudio.Services.Rapid
{
    public static class RapidDocumentUtils
    {
        /// <summary>Converts a one-based controller position to the document's zero-based position.</summary>
        public static TextPosition TranslateRobPos(this ITextDocument document, RobPos pos)
        {
            return new TextPosition(System.Math.Max(pos.Line - 1, 0), System.Math.Max(pos.Column - 1, 0));
        }
    }
}
