using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using System.Windows.Threading;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Compares pers-variables declared in a program window with the controller
    /// </summary>
    class PersDataAdornmentManager : DecorationAdornmentManagerBase<IEditorView, PersDataTag>
    {
        bool _closed = false;
        static AdornmentLayerDefinition _layerDefinition = new AdornmentLayerDefinition(
            "Border", new Ordering[] {
                new Ordering(AdornmentLayerDefinitions.TextForeground.Key, OrderPlacement.Before) });

        /// <summary>
        /// This pattern removes every whitespace character before values are compared.
        /// </summary>
        static Regex _stripWhitespaceRegex = new Regex("\\s|\\t|\\r|\\n");

        Dictionary<IAdornment, PersDataTag> _adornments = new Dictionary<IAdornment, PersDataTag>();
        Dictionary<string, string> _controllerValues = new Dictionary<string, string>();

        public PersDataAdornmentManager(IEditorView view) : base(view, _layerDefinition, true)
        {
            Scan();
        }

        /// <summary>
        /// Every 2 seconds until the manager is closed, each outlined declaration is compared with
        /// the controller value and its outline is updated. Exceptions that escape the loop are
        /// logged and end polling for this view.
        /// </summary>
        async void Scan()
        {
            try
            {
                IEditorDocument doc = View.SyntaxEditor.Document;

                while (!_closed)
                {
                    await Task.Delay(2000);

                    if (doc.RapidTaskContext() != null)
                    {
                        var conn = doc.RapidTaskContext().RobControllerConnection;
                        if (conn != null && conn.IsConnected)
                        {
                            var task = conn.GetRetained().Rapid.Tasks.Where(tsk => tsk.Name == doc.RapidTaskContext().TaskUrl.TaskName).FirstOrDefault();
                            if (task != null)
                            {
                                // We need to do a copy and work on the copy otherwise modifications to
                                // the adornmentslayer will break the loop
                                var tmpCopy = _adornments.ToArray();
                                foreach (var temp in tmpCopy)
                                {
                                    try
                                    {
                                        var ad = temp.Key;
                                        var tag = temp.Value;

                                        var dd = tag.DataDeclaration;
                                        var rect = (Rectangle)ad.VisualElement;

                                        // Get the value from the controller.
                                        // There are three cases here:
                                        // 1: We are disconnected from the controller which means we already have the cached value.
                                        // 2: We are connected and the task is stopped - this means the value has not yet been checked.
                                        // 3: We are connected and the task is running or motions are running. In this case we should
                                        //    not contact the controller because that would congest the request queues.
                                        //    This would however mean that we have an old cached value that might not actually be
                                        //    valid anymore. This should be okay since in most cases the pers was probably not 
                                        //    changed, or the user is already aware that there are more recent changes that he should download.
                                        //    If the controller task is not running but motion tasks is the cached value is probably also valid.

                                        var textValue = dd.Value.ToString();
                                        string ctrlVal = null;
                                        _controllerValues.TryGetValue(dd.Symbol.Url, out ctrlVal);
                                        // The controller is queried only when there is no cached
                                        // value or the task is stopped. Otherwise the cached value
                                        // is reused, so a running task is not flooded with
                                        // requests.
                                        if (ctrlVal == null || task.ExecutionState == RobExecutionState.RapidRunStopped)
                                        {
                                            var value = await conn.RobData.TryGetValue(dd.Symbol.Url);
                                            // The fetched value is cached even when it is null. A
                                            // null keeps the outline hidden and forces another
                                            // fetch on the next pass.
                                            ctrlVal = _controllerValues[dd.Symbol.Url] = value;
                                        }
                                        UpdateRect(rect, textValue, ctrlVal);
                                    }
                                    catch (RobotStudio.Services.RobApi.RobApiException rae)
                                    {
                                        // A variable missing on the controller is skipped; the
                                        // declarations after it are still checked.
                                        if (rae.RobHResult == RobHResult.E_RAPID_NOTFOUND)
                                        {
                                            // variable does not exist on controller
                                            continue;
                                        }
                                        else
                                        {
                                            ApplicationLogger.LogExceptionOnce(rae, false);
                                        }
                                    }
                                    catch(Exception e)
                                    {
                                        ApplicationLogger.LogExceptionOnce(e, true);
                                    }

                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex);
            }
        }

        private void UpdateRect(Rectangle rect, string textValue, string ctrlVal)
        {
            // The outline shows only when a controller value is known and differs from the text.
            if (ctrlVal != null && !ComparePersValue(textValue, ctrlVal))
            {
                // The generic syntax editor is styling blu colours for pers types
                rect.Stroke = Brushes.LightBlue;
            }
            else
            {
                rect.Stroke = Brushes.Transparent;
            }
        }

        // Comares a value already in text form to the text form of a value fetched from the controller, taking
        // into account that there may be minor whitespace differences in how vector3 etc are represented.
        private static bool ComparePersValue(string textValue, string ctrlValue)
        {
            // fixes comparison for 9E9, 9E+09 cases this function then returns IsEqual==true
            textValue = textValue.Replace("9E9", "9E+09");

            var t1 = _stripWhitespaceRegex.Replace(textValue, "");
            var t2 = _stripWhitespaceRegex.Replace(ctrlValue, "");
            // Case is ignored in the comparison, so "TRUE" and "true" count as equal.
            return string.Equals(t1, t2, StringComparison.OrdinalIgnoreCase);
        }

        protected override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<PersDataTag> tagRange, TextBounds bounds)
        {
            // The border is 1 pixel wider on each side than the text so it does not cover the
            // characters. It starts transparent until a value has been compared.
            var rect = new Rectangle()
            {
                Margin = new Thickness(-1, 0, 0, 0),
                Width = bounds.Width + 2,
                Height = bounds.Height,
                StrokeThickness = 1,
                Stroke = Brushes.Transparent
            };
            var point = new Point(bounds.Left, bounds.Top);

            // Edge expansion keeps the outline covering the declaration as text is typed at its
            // ends. The removal callback keeps _adornments in step with the layer.
            var ad = this.AdornmentLayer.AddAdornment(rect, point, viewLine, tagRange.SnapshotRange,
                    TextRangeTrackingModes.ExpandBothEdges, AdornmentRemoved);

            _adornments.Add(ad, tagRange.Tag);

            var dd = tagRange.Tag.DataDeclaration;
            string ctrlVal;
            // A cached controller value is applied at once, so outlines reappear without waiting
            // for the next poll.
            if (_controllerValues.TryGetValue(dd.Symbol.Url, out ctrlVal))
            {
                UpdateRect(rect, dd.Value.ToString(), ctrlVal);
            }
        }


        void AdornmentRemoved(IAdornment a)
        {
            _adornments.Remove(a);
        }

        protected override void OnClosed()
        {
            // Setting this flag stops the polling loop once its current delay and pass have
            // finished.
            _closed = true;
            AdornmentLayer.RemoveAllAdornments();
        }
    }
}
