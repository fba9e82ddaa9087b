/*
 * View models for one editable value cell. VmRapidDataValue shows an expression's text, with
 * num/dnum decimal points turned into the current culture's separator. Setting ValueString only
 * stores a pending string and registers it with RapidDataEditManager; Apply later writes it to the
 * document. BackBrush marks pending and edited cells. VmEulerZYXDataValue instead shows one Euler
 * angle of a shared RapidQuaternionData, and applies the edit by writing all four quaternion
 * components.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.RobApi;

namespace RobotStudio.UI.Rapid.RapidDataEditor
{
	public class VmRapidDataValue : INotifyPropertyChanged
	{
		public VmRapidDataValue(RapidDomExpression expr)
		{
			this._domExpression = expr;
            this._data = this.ConvertToDisplayFormat(expr.ToString());
		}

		protected VmRapidDataValue()
		{
		}

		public virtual string ValueString
		{
			get
			{ 
				// While an edit is pending, its text is shown instead of the document text.
				return _pendingData ?? this._data; 
			}
			set
            {
                if (value != this.ValueString)
                {
					var taskCtx = this._domExpression.DomDocument.Snapshot.Document.RapidTaskContext();
					// If editing is refused, the value stays unchanged. EditPossible has already
					// raised a change notice so that the binding shows the old text again.
					if (!EditPossible(taskCtx))
						return;

					this._pendingData = value;
					this._editedSinceLastSave = true;
					RapidDataEditManager.RegisterEdit(this);
					this.Notify("ValueString");
					this.Notify("BackBrush");
				}
            }
        }

		public virtual bool IsNumType
		{
			get
			{
				if (this._domExpression == null || this._domExpression.DataType == null)
					return false;
				switch (this._domExpression.DataType.Name)
				{
					case "num":
					case "dnum":
						return true;
					default:
						return false;
				}
			}
		}

		/// <summary>
		/// A pending edit gives a pale yellow background. A value changed since the last save gives
		/// a faint dark tint. Otherwise the background is null.
		/// </summary>
		public System.Windows.Media.Brush BackBrush
        {
            get
            {
                if (this._pendingData != null)
                    return _pendingBrush;
				if (_editedSinceLastSave)
					return _dirtyBrush;
				return null;
            }
        }

		private static Brush _pendingBrush = new SolidColorBrush(Color.FromRgb(255,255,210));
		private static Brush _dirtyBrush = new SolidColorBrush( Color.FromArgb(40, 0,0,0));

		/// <summary>
		/// Returns true when nothing is pending. On a failed write the pending text is kept, so a
		/// later apply can try again.
		/// </summary>
		public virtual bool Apply()
		{
			if (this._pendingData == null)
				return true;
			var ok = RapidDataEditManager.EditValue(this._domExpression, ConvertFromDisplayFormat(this._pendingData));
			if(ok)
			{
				this._data = this._pendingData;
				this._pendingData = null;
                this.Notify("BackBrush");
                this.Notify("ValueString");
			}
			return ok;
		}


		protected void Notify(string propName)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected string _data;
		protected string _pendingData;
		protected RapidDomExpression _domExpression;
		protected bool _editedSinceLastSave;

		/// <summary>
		/// Takes a fresh expression after the document changed. Only a real change in displayed
		/// text marks the value as edited and raises notices.
		/// </summary>
		internal virtual void Update(RapidDomExpression expr)
		{
			this._domExpression = expr;
			string convertedData = this.ConvertToDisplayFormat(expr.ToString());

			if (convertedData != this._data)
			{
				this._data = convertedData;
				this._editedSinceLastSave = true;
				this.Notify("ValueString");
                this.Notify("BackBrush");
			}
		}

		internal bool HasPendingData
		{
			get { return this._pendingData != null; }
		}

		/// <summary>
		/// 9E9 and 9E+09 are left untouched. Other values are parsed and printed with the current
		/// culture, which matches the display format. On a comma-decimal culture, "1,5" with delta
		/// 1 becomes "2,5", and that goes through the ValueString setter as a normal edit.
		/// </summary>
		internal void OffsetValue(int delta)
		{
			if (string.Equals(this.ValueString, "9E9", StringComparison.OrdinalIgnoreCase))
				return;
			if (string.Equals(this.ValueString, "9E+09", StringComparison.OrdinalIgnoreCase))
				return;
			double tmp;
			if(double.TryParse(this.ValueString, out tmp))
			{
				tmp += delta;
				this.ValueString = tmp.ToString();
			}
		}

		/// <summary>
		/// On a comma-decimal culture, a num "0.5" is shown as "0,5". ConvertFromDisplayFormat
		/// reverses this before the value is written.
		/// </summary>
		protected string ConvertToDisplayFormat(string s)
        {
			if(this.IsNumType)
			{
				return s.Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
			}
			else
			{
				return s;
			}
        }
		protected string ConvertFromDisplayFormat(string s)
		{
			if (this.IsNumType)
			{
				return s.Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, ".");
			}
			else
			{
				return s;
			}
		}

		protected bool EditPossible(RapidTaskContext taskCtx)
		{
			if(taskCtx != null && taskCtx.RobControllerConnection != null)
            {
                var conn = taskCtx.RobControllerConnection;
				// No editing unless we really have master.
                if (conn.Mastership.Policy == RobMastershipPolicy.NeverDisconnectOnReset && !conn.GetRetained().State.HasMaster(RobMastershipResource.MotionTask))
                {
					this.Notify("ValueString");
					return false;
				}
            }
			return true;
		}
	}


	/// <summary>
	/// Shows one ZYX Euler angle, chosen by eulerIndex, of a RapidQuaternionData that is shared
	/// with the other angle cells of the same orientation.
	/// </summary>
	public class VmEulerZYXDataValue : VmRapidDataValue
	{
		private int _eulerIndex;
		private RapidQuaternionData _orientData;
        public VmEulerZYXDataValue(RapidQuaternionData orientData, int eulerIndex)
		{
			_eulerIndex = eulerIndex;
            _orientData = orientData;
            this._data = ConvertRadiansToDisplayText(_orientData.Orient.EulerZYX[this.EulerIndex]);
		}

		public int EulerIndex { get { return _eulerIndex; } }

        internal void Update(RapidQuaternionData orientData)
        {
            _orientData = orientData;

            string convertedData = this.ConvertRadiansToDisplayText(_orientData.Orient.EulerZYX[this.EulerIndex]);

            if (convertedData != this._data)
            {
                this._data = convertedData;
                this._editedSinceLastSave = true;
                this.Notify("ValueString");
                this.Notify("BackBrush");
            }
        }
        private string ConvertRadiansToDisplayText(double rad)
        {
			var angle = DRAVEVIO.Robotics.RobotStudio.Quantity.Angle.ActiveMeasuringUnit.ConvertFromSI(rad);
            // The angle is converted from radians to the active angle unit and printed with up to
            // ten decimals.
            return angle.ToString("0.##########");
        }

		public override bool IsNumType => true;

        public override string ValueString
		{
            get
            {
                return base.ValueString;
            }
            set
            {
                if (value != this.ValueString)
                {
                    if (!EditPossible(_orientData.GetRapidTaskContext()))
                        return;

                    this._pendingData = value;
                    this._editedSinceLastSave = true;

                    // The display text is converted back to radians and stored in the shared
                    // orientation data, so an apply from any of the angle cells includes this
                    // angle.
                    var angle = DRAVEVIO.Robotics.RobotStudio.Quantity.Angle.ActiveMeasuringUnit.ConvertToSIFromDisplayString(this._pendingData);
                    _orientData.SetEulerValue(angle, EulerIndex);

                    RapidDataEditManager.RegisterEdit(this);
                    this.Notify("ValueString");
                    this.Notify("BackBrush");
                }
            }

        }

        /// <summary>
        /// The first angle cell to apply rebuilds the quaternion and writes its four components,
        /// with "," replaced by "." for RAPID, stopping at the first failed write. On failure the
        /// orientation is marked pending again. Sibling cells applied afterwards find nothing
        /// pending and only commit their own text.
        /// </summary>
        public override bool Apply()
        {
            if (this._pendingData == null)
                return true;
            var ok = true;
            if (_orientData.PendingChanges)
            {
                _orientData.Update();
                for (int i = 0; i < 4 && ok; i++)
                    ok = RapidDataEditManager.EditValue(_orientData.DomExpression[i], _orientData.Orient[i].ToString().Replace(",", "."));
                _orientData.PendingChanges = !ok;
            }
            if (!_orientData.PendingChanges)
            {
                this._data = this._pendingData;
                this._pendingData = null;
                this.Notify("BackBrush");
                this.Notify("ValueString");
            }
            return ok;
        }


        internal override void Update(RapidDomExpression expr)
        {
            // Values of this kind are refreshed through the overload that takes
            // RapidQuaternionData, not through a single expression.
            throw new NotSupportedException();
        }

	}
}
