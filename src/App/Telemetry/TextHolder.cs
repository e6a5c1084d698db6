/*
 * Serialisable text wrapper. Only Text is a protobuf member; scale and displayText are
 * unserialised state that SetText clears and that GetEffectiveText prefers over Text.
 */
using ProtoBuf;


namespace App.Telemetry
{
	[ProtoContract]
	public class TextHolder
	{
		public float? scale;
		private string text;
		private string displayText;

		[ProtoMember(1)]
		public string Text
		{
			get { return text; }
			private set { text = value; }
		}
		public TextHolder() { }
		public TextHolder(string value)
		{
			Text = value;
		}
		/// <summary>
		/// A null other gives a holder whose Text is null.
		/// </summary>
		public TextHolder(TextHolder other)
		{
			Text = other?.Text;
		}
		public void SetText(string value)
		{
			Text = value;
			scale = null;
			displayText   = null;
		}
		public string GetEffectiveText()
		{
			if (displayText != null) {
				return displayText;
			}
			return Text;
		}
		public override string ToString()
		{
			return Text;
		}
	}
}
