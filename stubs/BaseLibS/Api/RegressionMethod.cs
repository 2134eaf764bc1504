// Stand-in for the regression/classification plug-in interfaces of BaseLibS: methods train models on feature vectors.
using System;
using System.IO;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace BaseLibS.Api
{
    public abstract class RegressionMethod
    {
        /// <summary>A fresh parameter set with the method's defaults.</summary>
        public abstract Parameters Parameters { get; }

        public abstract RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads);
    }

    public abstract class ClassificationMethod
    {
        public abstract Parameters Parameters { get; }

        /// <summary><paramref name="y"/>[i] lists the groups (0..ngroups-1) item i belongs to.</summary>
        public abstract ClassificationModel Train(BaseVector[] x, int[][] y, int ngroups, Parameters param, int nthreads);
    }

    /// <summary>A trained model that can be stored; the file starts with the concrete type name so that
    /// <see cref="ReadModel(BinaryReader)"/> can rebuild it.</summary>
    public abstract class StorableModel
    {
        protected abstract void WriteData(BinaryWriter writer);
        protected abstract void ReadData(BinaryReader reader);

        public void Write(string path)
        {
            using (var writer = new BinaryWriter(File.Create(path))) Write(writer);
        }

        public void Read(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.ReadString();
                ReadData(reader);
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(GetType().AssemblyQualifiedName);
            WriteData(writer);
        }

        public static T ReadModel<T>(BinaryReader reader) where T : StorableModel
        {
            var model = (T) Activator.CreateInstance(Type.GetType(reader.ReadString(), true));
            model.ReadData(reader);
            return model;
        }
    }

    public abstract class RegressionModel : StorableModel
    {
        public abstract double Predict(BaseVector x);
    }

    public abstract class ClassificationModel : StorableModel
    {
        /// <summary>One strength per group; larger means more likely.</summary>
        public abstract double[] PredictStrength(BaseVector x);
    }
}
