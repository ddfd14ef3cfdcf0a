// Stand-in for TensorFlow.NET (namespace Tensorflow), which no registry here serves, nor the native
// TensorFlow under it. It holds only the members that Separator calls, and runs a text graph in place of
// TensorFlow's binary checkpoint, in a folder with Spleeter's layout:
//   checkpoint                   model_checkpoint_path: "model"
//   model.meta                   one node a line: "placeholder NAME", "variable NAME" or "mul NAME A B"
//                                (NAME = A * B element by element, NumSharp's broadcasting); its tensor is NAME:0
//   model.data-00000-of-00001    "NAME VALUE" a line: a variable's float value, set by restore
// Spleeter's real checkpoints and U-Net need the real TensorFlow.NET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NumSharp;

namespace Tensorflow
{
    public static class Binding
    {
        public static readonly TensorflowApi tf = new TensorflowApi();
    }

    public class TensorflowApi
    {
        public readonly TrainApi train = new TrainApi();

        public Graph Graph() => new Graph();

        /// <summary>
        /// The graph argument is ignored in this stub, and evaluation just follows the operations'
        /// links. TensorFlow.NET instead binds the session to the given graph.
        /// </summary>
        public Session Session(Graph graph) => new Session();

        public Tensor[] global_variables() => Tensorflow.Graph.Default.Variables.ToArray();

        public Tensor convert_to_tensor(NDArray value) => new Operation("const", "Const").SetValue(value).outputs[0];
    }

    public class TrainApi
    {
        public Saver import_meta_graph(string path)
        {
            foreach (var line in File.ReadAllLines(path))
            {
                var words = line.Split(' ');
                var graph = Graph.Default;
                var inputs = words.Skip(2).Select(input => graph.OperationByName(input).outputs[0]).ToArray();
                graph.Add(new Operation(words[0], words[1], inputs));
            }
            return new Saver();
        }

        public string latest_checkpoint(string dir) => Path.Combine(dir, File.ReadAllText(Path.Combine(dir, "checkpoint")).Split('"')[1]);
    }

    public class Saver
    {
        public void restore(Session sess, string checkpointPrefix)
        {
            foreach (var line in File.ReadAllLines(checkpointPrefix + ".data-00000-of-00001"))
            {
                var words = line.Split(' ');
                Graph.Default.OperationByName(words[0]).SetValue(NDArray.Scalar(float.Parse(words[1], CultureInfo.InvariantCulture)));
            }
        }
    }

    public class Graph : IDisposable
    {
        internal static Graph Default;
        private readonly Dictionary<string, Operation> operations = new Dictionary<string, Operation>();

        internal IEnumerable<Tensor> Variables => operations.Values.Where(op => op.type == "variable").Select(op => op.outputs[0]);

        public Graph as_default()
        {
            Default = this;
            return this;
        }

        internal void Add(Operation op) => operations[op.name] = op;

        public Operation OperationByName(string name)
        {
            if (!operations.TryGetValue(name, out var op)) throw new KeyError(name);
            return op;
        }

        public Tensor get_tensor_by_name(string name)
        {
            // Only output index 0 can be found here, so any other suffix throws KeyError.
            // TensorFlow.NET also resolves names such as "x:1".
            if (!name.EndsWith(":0")) throw new KeyError(name);
            return OperationByName(name.Substring(0, name.Length - 2)).outputs[0];
        }

        public void Dispose()
        {
            if (Default == this) Default = null;
        }
    }

    public class Operation
    {
        internal readonly string type;
        internal readonly string name;
        internal readonly Tensor[] inputs;
        internal NDArray value;
        public readonly Tensor[] outputs;

        internal Operation(string type, string name, params Tensor[] inputs)
        {
            this.type = type;
            this.name = name;
            this.inputs = inputs;
            outputs = new[] { new Tensor(this) };
        }

        internal Operation SetValue(NDArray value)
        {
            this.value = value;
            return this;
        }
    }

    public class Tensor
    {
        internal readonly Operation op;

        internal Tensor(Operation op) => this.op = op;

        public string Name => op.name + ":0";

        public Tensor AsTensor() => this;
    }

    public class FeedItem
    {
        internal readonly Tensor Key;
        internal readonly NDArray Value;

        public FeedItem(Tensor key, NDArray value)
        {
            Key = key;
            Value = value;
        }
    }

    public static class gen_resource_variable_ops
    {
        public static Operation assign_variable_op(Tensor variable, Tensor value) => new Operation("assign", "AssignVariableOp", variable, value);
    }

    public class Session : IDisposable
    {
        public NDArray[] run(Tensor[] fetches, params FeedItem[] feeds) => fetches.Select(t => Evaluate(t.op, feeds)).ToArray();

        public void run(Operation[] ops)
        {
            foreach (var op in ops) Evaluate(op, new FeedItem[0]);
        }

        private NDArray Evaluate(Operation op, FeedItem[] feeds)
        {
            switch (op.type)
            {
                case "placeholder":
                    return feeds.First(f => f.Key.op == op).Value;
                case "mul":
                    return Evaluate(op.inputs[0].op, feeds) * Evaluate(op.inputs[1].op, feeds);
                case "assign":
                    return op.inputs[0].op.value = Evaluate(op.inputs[1].op, feeds);
                default:
                    return op.value;
            }
        }

        /// <summary>
        /// Disposing does nothing in this stub, while TensorFlow.NET frees its native session.
        /// </summary>
        public void Dispose() { }
    }
}
