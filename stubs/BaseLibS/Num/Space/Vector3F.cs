// Stand-in for the outside library's 3D vector and rotation quaternion.
using System;

namespace BaseLibS.Num.Space {
    public struct Vector3F {
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public Vector3F(float x, float y, float z) {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public struct Quat {
        public float W { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public Quat(float w, float x, float y, float z) {
            W = w;
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>The rotation by angle (radians) around the axis.</summary>
        public Quat(Vector3F axis, float angle) {
            double len = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            double s = len > 0 ? Math.Sin(angle / 2) / len : 0;
            W = (float) Math.Cos(angle / 2);
            X = (float) (axis.X * s);
            Y = (float) (axis.Y * s);
            Z = (float) (axis.Z * s);
        }

        /// <summary>The Hamilton product this * q: first q's rotation, then this one.</summary>
        public Quat Multiply(Quat q) {
            return new Quat(W * q.W - X * q.X - Y * q.Y - Z * q.Z, W * q.X + X * q.W + Y * q.Z - Z * q.Y,
                W * q.Y - X * q.Z + Y * q.W + Z * q.X, W * q.Z + X * q.Y - Y * q.X + Z * q.W);
        }

        /// <summary>Unit axis and angle in radians; the identity gives the x axis and angle 0.</summary>
        public (float x, float y, float z, float angle) ToAxisAngle() {
            double w = Math.Max(-1, Math.Min(1, W));
            double angle = 2 * Math.Acos(w);
            double s = Math.Sqrt(1 - w * w);
            if (s < 1e-6) {
                return (1, 0, 0, (float) angle);
            }
            return ((float) (X / s), (float) (Y / s), (float) (Z / s), (float) angle);
        }
    }
}
