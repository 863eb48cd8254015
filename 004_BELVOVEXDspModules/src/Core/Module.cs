/*
 * Models one node of a signal graph: Output holds the pins the module computes into, and each
 * Input slot holds a Pin reference. Wiring stores another module's output Pin in an input slot so
 * both share one object, and unwiring restores the pin from DefaultInput. The params Process
 * overload loads inputs, runs one step and returns the first output. Pin counts can change at run
 * time while surviving wires are kept, and Export and Import save modules with BinaryFormatter,
 * with a binder limiting which types load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel;
using System.IO;

namespace BELVOVEX.Dsp.Modules.Core {
	/// <summary>
	/// Export writes every field not marked NonSerialized, so pins reached through Input bring
	/// their owning modules along.
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(PropertySorter))]
	public class Module : IDisposable {
		public enum ControlMode {
			None,
			Panel,
			Form
		}
		/// <summary>
		/// Control and Refresh are NonSerialized, so after Import they are null until set again.
		/// </summary>
		[Serializable]
		public struct FormControl {
			public Int32 X;
			public Int32 Y;
			public Int32 Width;
			public Int32 Height;
			public ControlMode Mode;
			[NonSerialized]
			public Object Control;
			[NonSerialized]
			public Action<Object> Refresh;
		}
		[Serializable]
		public struct SchemeControl {
			public Int32 X;
			public Int32 Y;
			public Boolean Compact;
			public Boolean Selected;
			public Boolean Collapsed;
			public Int32 ColorScheme;
			public String MenuExtension;
			[NonSerialized]
			public Object Control;
			[NonSerialized]
			public Action<Module> Refresh;
		}
		/// <summary>
		/// Holds only a module reference, so every copy acts on one module; names come from
		/// DefaultInput, so they stay the module's own even while an input is wired.
		/// </summary>
		[Serializable]
		public struct InputPinNameProvider {
			private readonly Module module;
			public String this[Int32 index] {
				get {
					return module.DefaultInput[index].Name;
				}
				set {
					// Text before the first '|' becomes the name and the rest the description:
					// "Gain|Linear factor" splits into Gain and Linear factor.
					var s = value;
					var i = s.IndexOf("|");
					if (i < 0)
					{
						module.DefaultInput[index].Name = s;
					}
					else
					{
						module.DefaultInput[index].Name = s.Substring(0, i);
						module.DefaultInput[index].Description = s.Substring(i+1, s.Length-i-1);
					}
				}
			}
			public Int32 this[String name] {
				// The first case-insensitive match wins; the result is -1 when no pin has the
				// name.
				get {
					for (Int32 i = 0; i < module.DefaultInput.Length; i++)
						if (String.Equals(module.DefaultInput[i].Name, name, StringComparison.OrdinalIgnoreCase))
							return i;
					return -1;
				}
			}
			public InputPinNameProvider(Module module) {
				this.module = module;
			}
		}
		/// <summary>
		/// Output names are stored verbatim, with no '|' split.
		/// </summary>
		[Serializable]
		public struct OutputPinNameProvider {
			private readonly Module module;
			public Int32 this[String name] {
				get {
					for (Int32 i = 0; i < module.Output.Length; i++)
						if (String.Equals(module.Output[i].Name, name, StringComparison.OrdinalIgnoreCase))
							return i;
					return -1;
				}
			}
			public String this[Int32 index] {
				get {
					return module.Output[index].Name;
				}
				set {
					module.Output[index].Name = value;
				}
			}
			public OutputPinNameProvider(Module module) {
				this.module = module;
			}
		}

		[Category("Base")]
		public String Name { get; set; }
		[Category("Base"), Browsable(false)]
		public String Description { get; set; }
		[Category("Base")]
		public String StringID { get; set; }
		[Category("Base"), DisplayName("Type")]
		public String Type_ { get { return GetType().ToString(); } }
		public static Dictionary<String, String> DefaultParameters = new Dictionary<String, String>();
		public static Object GlobalLocker = new Object();
		/// <summary>
		/// Each slot holds this module's own pin or, after wiring, another module's Output pin, so
		/// writing a wired slot changes that output.
		/// </summary>
		public Pin[] Input;
		public Pin[] Output;
		/// <summary>
		/// The module's own input pins; UnWireInput copies them back into Input to drop a wire.
		/// </summary>
		public Pin[] DefaultInput;
		public InputPinNameProvider CommentIn;
		public OutputPinNameProvider CommentOut;
		/// <summary>
		/// UnWireOutput and RecreateOutputs scan it for modules fed by this one.
		/// </summary>
		public ModuleContainer Container;

		[Serializable]
		internal struct WireData
		{
			public Int32 Priority;
			public Int32 Order;
			public Int32 Index;
			public Int32 InputOrderIndex;
			public Boolean IndefiniteOrder;
			public Boolean Marked;
			public Int32 MarkCount;
			public Int32 InputCount;
			public Int32 OutputCount;
			public Int32 ID;
		}
		internal WireData InternalData;

		#region Sort
		[Category("Sort"), PropertyOrder(1), DefaultValue(0)]
		public Int32 Priority {
			get { return InternalData.Priority; }
			set { InternalData.Priority = value; }
		}
		[Category("Sort"), PropertyOrder(2)]
		public Int32 Order {
			get { return InternalData.Order; }
		}
		[Category("Sort"), PropertyOrder(3)]
		public Boolean IndefiniteOrder {
			get { return InternalData.IndefiniteOrder; }
		}
		#endregion

		internal static DefaultModule Default = new DefaultModule();

		/// <summary>
		/// No-op defaults let callers invoke these before anything is assigned.
		/// </summary>
		public static Action<Module> RefreshProperties = (e) => { };
		public static Action<Module> RefreshScheme = (e) => { };
		public static Action<Module> RefreshGUI = (e) => { };

		public SchemeControl Scheme;
		public FormControl GUI;
		[NonSerialized]
		public Object UserData;

		public virtual Boolean ShowDialog(object owner)
		{
			return false;
		}
		public virtual void CloseDialog()
		{
		}

		/// <summary>
		/// Every pin starts at 0 and is owned by this module; both counts default to zero.
		/// </summary>
		public Module(Int32 input_count = 0, Int32 output_count = 0, String name = null) {
			DefaultInput = new Pin[input_count];
			Input = new Pin[input_count];
			Output = new Pin[output_count];
			Name = name;
			// Without a name, underscores in the class name become spaces: Low_Pass gives Low
			// Pass.
			if (name == null) Name = GetType().Name.Replace("_", " ");
			for (Int32 i = 0; i < input_count; i++) {
				// One Pin object serves both arrays, so an unwired input writes to its own default
				// pin.
				var p = new Pin(0, this);
				DefaultInput[i] = p;
				Input[i] = p;
			}
			for (Int32 i = 0; i < output_count; i++) {
				var p = new Pin(0, this);
				Output[i] = p;
			}
			Container = ModuleContainer.Default;
			CommentIn = new InputPinNameProvider(this);
			CommentOut = new OutputPinNameProvider(this);
		}

		public virtual void Init() {

		}

		public virtual void Reset() {
			for (Int32 i = 0; i < Output.Length; i++)
				Output[i].Value = 0;
		}

		public virtual void Process() {

		}

		/// <summary>
		/// Extra values are ignored, inputs past the array keep their values, and a value given to
		/// a wired input lands in the source module's output pin.
		/// </summary>
		public Double Process(params Double[] input_values) { 
			for (Int32 i = 0; i < Math.Min(input_values.Length, Input.Length); i++)
				Input[i].Value = input_values[i];
			Process();
			// A module with no outputs gives NaN, not an exception.
			return Output.Length > 0 ? Output[0].Value : Double.NaN;
		}

		public virtual void Trigger(Object state) {

		}

		public virtual void AfterWire(Module module, Int32 output_index, Int32 input_index) {

		}

		public virtual void AfterAdd() {

		}

		public virtual void BeforeRemove() {

		}

		public virtual void Dispose() {

		}

		/// <summary>
		/// Reading returns an output and writing sets an input, so m[0] does not read back what was
		/// written.
		/// </summary>
		public Double this[Int32 index] {
			get {
				return Output[index].Value;
			}
			set {
				Input[index].Value = value;
			}
		}

		/// <summary>
		/// An unknown name gives -1, so the array access throws IndexOutOfRangeException.
		/// </summary>
		public Double this[String comment] {
			get {
				return Output[CommentOut[comment]].Value;
			}
			set {
				Input[CommentIn[comment]].Value = value;
			}
		}

		public void UnWireInput(Int32 input_index) {
			Input[input_index] = DefaultInput[input_index];
		}

		public void UnWireOutput(Int32 output_index) {
			// Matches by Pin.Index, recomputed from the current Output array, so it must run
			// before Output changes; this module's own default pins give -1 and never match a
			// valid index.
			foreach (var m in Container.Modules) {
				for (Int32 j = 0; j < m.Input.Length; j++)
					if (m.Input[j].Module == this)
						if (m.Input[j].Index == output_index)
							m.UnWireInput(j);
			}
		}

		/// <summary>
		/// The input now shares the left output's Pin, replacing any earlier wire on it; one output
		/// can feed many inputs, and AfterWire sees the new link.
		/// </summary>
		public static void Wire(Module left, Int32 output_index, Int32 input_index, Module right) {
			right.Input[input_index] = left.Output[output_index];
			right.AfterWire(left, output_index, input_index);
		}
		public static void Wire(Module left, String output_comment, Int32 input_index, Module right) {
			Wire(left, left.CommentOut[output_comment], input_index, right);
		}
		public static void Wire(Module left, Int32 output_index, String input_comment, Module right) {
			Wire(left, output_index, right.CommentIn[input_comment], right);
		}
		public static void Wire(Module left, String output_comment, String input_comment, Module right) {
			Wire(left, left.CommentOut[output_comment], right.CommentIn[input_comment], right);
		}

		/// <summary>
		/// The getter wires and returns the target, so calls chain as a[0, 0, b][0, 0, c]; the
		/// setter does nothing.
		/// </summary>
		public Module this[Int32 output_index, Int32 input_index, Module module] {
			get {
				Wire(this, output_index, input_index, module);
				return module;
			}
			set { }
		}
		public Module this[String output_comment, Int32 input_index, Module module] {
			get {
				Wire(this, CommentOut[output_comment], input_index, module);
				return module;
			}
			set { }
		}
		public Module this[Int32 output_index, String input_comment, Module module] {
			get {
				Wire(this, output_index, module.CommentIn[input_comment], module);
				return module;
			}
			set { }
		}
		public Module this[String output_comment, String input_comment, Module module] {
			get {
				Wire(this, CommentOut[output_comment], module.CommentIn[input_comment], module);
				return module;
			}
			set { }
		}

		public static Module operator --(Module value) {
			return value;
		}

		/// <summary>
		/// Collects both modules, adding the second only if it is a different reference; a / b / c
		/// then appends c if it is absent.
		/// </summary>
		public static ModuleCollector operator /(Module module1, Module module2) {
			var mc = new ModuleCollector();
			mc.Modules.Add(module1);
			if (module2 != module1)
				mc.Modules.Add(module2);
			return mc;
		}

		public static ModuleCollector operator /(ModuleCollector mc, Module module) {
			if (!mc.Modules.Contains(module))
				mc.Modules.Add(module);
			return mc;
		}

		public static ModuleCollector operator /(Module module, ModuleCollector mc) {
			if (!mc.Modules.Contains(module))
				mc.Modules.Add(module);
			return mc;
		}

		/// <summary>
		/// Keeps the first min(old, new) slots with their wires and adds fresh default pins: going
		/// from 2 to 4 keeps 0 and 1 and adds 2 and 3.
		/// </summary>
		public void RecreateInputs(Int32 input_count) {
			var old_default = DefaultInput;
			var old_input = Input;
			DefaultInput = new Pin[input_count];
			Input = new Pin[input_count];

			for (Int32 i = 0; i < Math.Min(input_count, old_input.Length); i++) {
				DefaultInput[i] = old_default[i];
				Input[i] = old_input[i];
			}
			for (Int32 i = old_input.Length; i < input_count; i++) {
				var p = new Pin(0, this);
				DefaultInput[i] = p;
				Input[i] = p;
			}

		}

		public void RecreateOutputs(Int32 output_count) {
			// Wires are recorded first because WireInfo captures each Pin.Index, which stops
			// resolving once Output is replaced.
			var old_wires = new List<WireInfo>();
			if (Container != null)
				foreach (var m in Container) {
					for (Int32 j = 0; j < m.Input.Length; j++) {
						if (m != this && m.Input[j].Module == this)
							old_wires.Add(new WireInfo(this, m.Input[j].Index, j, m));
					}
				}
			// Every input pointing here is reset, including this module's self-wires, which are
			// not restored.
			if (Container != null)
				foreach (var m in Container.Modules) {
					for (Int32 j = 0; j < m.Input.Length; j++) {
						if (m.Input[j].Module == this)
							m.UnWireInput(j);
					}
				}
			// New pins start at 0 with empty names, so the old output names are lost.
			Output = new Pin[output_count];
			for (Int32 i = 0; i < output_count; i++) {
				Output[i] = new Pin(0, this);
			}
			// Only wires whose output index survives are restored: shrinking 3 outputs to 2 drops
			// a wire from output 2.
			foreach (var w in old_wires)
				if (w.OutputIndex < output_count) {
					w.Right.Input[w.InputIndex] = Output[w.OutputIndex];
				}
		}

		public void AddInput() {
			var old_default = DefaultInput;
			var old_input = Input;
			DefaultInput = new Pin[old_default.Length + 1];
			Input = new Pin[old_input.Length + 1];

			for (Int32 i = 0; i < old_input.Length; i++) {
				DefaultInput[i] = old_default[i];
				Input[i] = old_input[i];
			}
			DefaultInput[DefaultInput.Length - 1] = new Pin(0, this);
			Input[Input.Length - 1] = DefaultInput[DefaultInput.Length - 1];
		}

		/// <summary>
		/// Existing wires hold Pin references, so appending an output leaves them intact.
		/// </summary>
		public void AddOutput() {
			var old_output = Output; 
			Output = new Pin[old_output.Length + 1];

			for (Int32 i = 0; i < old_output.Length; i++) {
				Output[i] = old_output[i];
			}
			Output[Output.Length - 1] = new Pin(0, this);
		}

		/// <summary>
		/// Later slots shift down: removing 1 of 3 moves old slot 2, with its wire, to slot 1.
		/// </summary>
		public void RemoveInput(Int32 index) {
			UnWireInput(index);

			var old_default = DefaultInput;
			var old_input = Input;
			DefaultInput = new Pin[old_default.Length - 1];
			Input = new Pin[old_input.Length - 1];

			for (Int32 i = 0; i < index; i++) {
				DefaultInput[i] = old_default[i];
				Input[i] = old_input[i];
			}
			for (Int32 i = index; i < Input.Length; i++) {
				DefaultInput[i] = old_default[i + 1];
				Input[i] = old_input[i + 1];
			}
		}

		public void RemoveOutput(Int32 index) {
			// Unwiring comes first, while Pin.Index still resolves against the old Output array.
			UnWireOutput(index);

			var old_output = Output;
			Output = new Pin[old_output.Length - 1];

			for (Int32 i = 0; i < index; i++) {
				Output[i] = old_output[i];
			}
			// Shifted pins keep their wires, since inputs hold the Pin objects and Index is
			// recomputed.
			for (Int32 i = index; i < Output.Length; i++) {
				Output[i] = old_output[i + 1];
			}
		}

		public static Module Import(String filename) {
			using (var stream = new FileStream(filename, FileMode.Open)) {
				var sf = new BinaryFormatter();
				sf.Binder = new ModuleBinder();
				var module = sf.Deserialize(stream) as Module;
				// The saved copy of the default container is not the live one.
				if (module.Container is DefaultContainer)
					module.Container = ModuleContainer.Default;
				// Init runs here, not in the constructor, after the container is reattached.
				module.Init();
				return module;
			}
		}

		public void Export(String filename) {
			using (var stream = new FileStream(filename, FileMode.OpenOrCreate)) {
				var sf = new BinaryFormatter();
				sf.Serialize(stream, this);
			}
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Lets Import build only the types a saved graph holds: the classes of this product,
		/// enums, primitives, strings, Complex, and lists and arrays of those.
		/// </summary>
		sealed class ModuleBinder : SerializationBinder {
			/// <summary>
			/// Throws SerializationException when the type is unknown or not allowed, which aborts
			/// the whole Import.
			/// </summary>
			public override Type BindToType(String assemblyName, String typeName) {
				var type = Type.GetType(typeName + ", " + assemblyName);
				if (type == null || !Allowed(type))
					throw new SerializationException("Type not allowed in a module file: " + typeName);
				return type;
			}

			static Boolean Allowed(Type type) {
				// Arrays are judged by element type and generics by every type argument, so
				// List<Double> passes and Dictionary<String, String> fails the final check.
				if (type.IsArray)
					return Allowed(type.GetElementType());
				if (type.IsGenericType && !type.GetGenericArguments().All(Allowed))
					return false;
				var assembly = type.Assembly.GetName().Name;
				// Other types pass only when their assembly name has the project prefix or equals
				// the one other listed name.
				return type.IsEnum || type.IsPrimitive || type == typeof(String) || type == typeof(Object)
					|| type == typeof(Complex) || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
					|| assembly.StartsWith("BELVOVEX.") || assembly == "SolbeLix";
			}
		}
	}

}
