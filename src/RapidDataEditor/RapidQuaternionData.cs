/*
 * Holds the four quaternion component expressions of a RAPID orientation and lets the three ZYX
 * Euler angles be edited one at a time. The components are parsed once into a Quaternion, and
 * _rawData keeps its Euler angles. SetEulerValue collects angle edits in a pending value, and
 * Update turns the pending angles back into a quaternion that callers write into the four
 * expressions.
 */
using System.Collections.Generic;
using System.Linq;
using RobotStudio.Services.Rapid.Language;
using DRAVEVIO.Robotics.Math;
using RobotStudio.Services.Rapid;
using System.Globalization;

namespace RobotStudio.UI.Rapid.RapidDataEditor
{
    public class RapidQuaternionData
    {
        List<RapidDomExpression> _expressions;
        Quaternion _orient;
        Vector3 _rawData;
        Vector3? _pendingValue;

        /// <summary>
        /// Expects at least four expressions, in q1 to q4 order. A component that fails to parse
        /// with the invariant culture stays 0.
        /// </summary>
        public RapidQuaternionData(RapidDomExpression[] orientElementsExpr)
        {
            _expressions = new List<RapidDomExpression>(orientElementsExpr);

            double q1 = 0, q2 = 0, q3 = 0, q4 = 0;
            double.TryParse(_expressions[0].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out q1);
            double.TryParse(_expressions[1].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out q2);
            double.TryParse(_expressions[2].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out q3);
            double.TryParse(_expressions[3].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out q4);

            _orient = new Quaternion(q1,q2,q3,q4);

            _rawData = _orient.EulerZYX;
        }

        /// <summary>
        /// Reading reports whether angle edits are waiting. Setting does nothing while edits are
        /// pending; otherwise true marks the current angles as pending and false clears them.
        /// </summary>
        public bool PendingChanges
        {
            get
            {
                return _pendingValue.HasValue;
            }
            set
            {
                if (_pendingValue.HasValue)
                    return;
                if (!value)
                    _pendingValue = null;
                else
                    _pendingValue = _rawData;
            }
        }

        public Quaternion Orient { get { return _orient; } }

        internal RapidTaskContext GetRapidTaskContext()
        {
            return this._expressions[0].DomDocument.Snapshot.Document.RapidTaskContext();
        }

        /// <summary>
        /// The new angle is stored at eulerIndex, from 0 to 2, and the result becomes the pending
        /// value, so the angles edited earlier stay in it.
        /// </summary>
        internal void SetEulerValue(double newValue, int eulerIndex)
        {
            var tmp = _pendingValue.HasValue ? _pendingValue.Value : _rawData;
            _rawData[eulerIndex] = tmp[eulerIndex] = newValue;
            _pendingValue = tmp;
        }

        public RapidDomExpression[] DomExpression
        { get { return this._expressions.ToArray(); } }

        /// <summary>
        /// The quaternion is rebuilt from the three pending angles and the angles are re-derived
        /// from it. Pending edits are always cleared, even when there were none.
        /// </summary>
        internal void Update()
        {
            if(_pendingValue.HasValue)
            {
                _orient = new Quaternion(_pendingValue.Value[0], _pendingValue.Value[1], _pendingValue.Value[2]);
                _rawData = _orient.EulerZYX;
            }
            _pendingValue = null;
        }
    }
}
