/*
 * Base for panels with a Guid identity that survives serialization. A new panel gets a fresh id,
 * the deserialization constructor reads it back under the key id, and GetObjectData writes it.
 * GetState returns an ExpandoObject holding id and the subclass's Type, which subclasses extend
 * with their own fields.
 */
using System;
using System.Dynamic;
using System.Runtime.Serialization;

namespace Modest.Executables.Mime
{
	internal abstract class UIPanel : ISerializable, IDeserializationCallback
	{
		private readonly Guid id;

		public UIPanel()
		{
			id = Guid.NewGuid();
		}

		public UIPanel(SerializationInfo information, StreamingContext context)
		{
			id = (Guid)information.GetValue("id", typeof(Guid));
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("id", id);
		}

		public virtual void OnDeserialization(object sender)
		{
		}

		public virtual object GetState()
		{
			dynamic returnValue = new ExpandoObject();
			returnValue.id = id;
			returnValue.type = Type;
			return returnValue;
		}

		public abstract void UpdateState(object state);

		public Guid Id => id;

		public override string ToString()
		{
			return id.ToString();
		}

		public abstract string Type { get; }
	}
}
