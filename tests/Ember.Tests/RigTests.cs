/*
 * Runs the example's rigs through Player.Run for a set number of frames and compares named parts'
 * local transforms with the animation formulas evaluated at the final Time.time. Each Run rebuilds
 * the scene, so a test can run several lengths one after another. One test writes a tiny GLB into
 * the Bastion's resource folder to check the model loader, then deletes it.
 */
using UnityEngine;
using Xunit;

namespace Ember.Tests
{
    // The rigs as the example's -rigs switch builds and drives them, read after some frames.
    public class RigTests
    {
        /// <summary>
        /// Returns Time.time at the end, so the time-based formulas use the time the rigs last saw.
        /// </summary>
        static float Run(int frames)
        {
            Player.Run(new[] { "-frames", frames.ToString() }, Rigs.Build);
            return Time.time;
        }

        /// <summary>
        /// GameObject.Find returns only active objects, so a part must be active when it is read.
        /// </summary>
        static Transform Part(string name) => GameObject.Find(name).transform;

        /// <summary>
        /// Allows up to 0.5 degrees between the expected and actual local rotation.
        /// </summary>
        static void Near(Quaternion expected, Transform part) => Assert.InRange(Quaternion.Angle(expected, part.localRotation), 0f, 0.5f);

        [Fact]
        public void TankDrivesAimsAndRecoils()
        {
            float t = Run(125);
            // The demo drives at 0.55 from frame 2 (264 deg/s), sweeps the aim and fires at frame 122.
            Near(Quaternion.AngleAxis(124 * 264f / 60f, Vector3.right), Part("Wheel_L_0"));
            Near(Quaternion.AngleAxis(124 * 264f / 60f, Vector3.right), Part("Wheel_R_2"));
            Assert.Equal(0.5f + Mathf.Sin(t * 6f) * 0.025f * 0.55f, Part("Hull_Visual").localPosition.y, 4);
            Near(Quaternion.Euler(0f, Mathf.Sin(t * 0.55f) * 35f, 0f), Part("Turret_Yaw"));
            // A positive pitch raises the barrel: a negative turn about X.
            Near(Quaternion.Euler(-Mathf.Sin(t * 0.8f) * 5f, 0f, 0f), Part("Barrel_Pitch"));
            // Three frames after the shot at 122, the barrel sits 0.38 back from its rest position
            // of 0.6.
            Assert.Equal(0.6f - 0.38f, Part("Barrel_Recoil").localPosition.z, 3);

            // Switched off during that recoil and on again, the tank recoils on its next shot.
            Player.Run(new[] { "-frames", "131" }, () => { Rigs.Build(); new GameObject("Blink").AddComponent<Blink>(); });
            Assert.Equal(0.6f - 0.38f, Part("Barrel_Recoil").localPosition.z, 3);
        }

        sealed class Blink : MonoBehaviour
        {
            /// <summary>
            /// Kept from frame 124 because GameObject.Find no longer returns the tank once it is
            /// inactive.
            /// </summary>
            GameObject tank;

            void Update()
            {
                if (Time.frameCount == 124) (tank = GameObject.Find("RTS_Heavy_Bastion")).SetActive(false);
                if (Time.frameCount == 126) tank.SetActive(true);
                if (Time.frameCount == 128) tank.GetComponent<RTSTankA01Controller>().Fire();
            }
        }

        // The Bastion's GLB may hold byte components, which are read one byte apart.
        [Fact]
        public void BastionModelReadsByteComponents()
        {
            // Writes a minimal binary glTF where TryCreate loads the Bastion model from. The
            // finally block removes the whole folder.
            string folder = Path.Combine(UnityEngine.Resources.Folder, "RTS_Heavy_Bastion");
            // Accessor 0 reads three VEC3 positions from the first 9 bytes, and accessor 1 reads
            // three scalar indices from the last 3, both with one-byte components.
            byte[] json = System.Text.Encoding.UTF8.GetBytes("{\"bufferViews\":[{\"byteLength\":9},{\"byteOffset\":9,\"byteLength\":3}]," +
                "\"accessors\":[{\"componentType\":5121,\"count\":3,\"type\":\"VEC3\"},{\"bufferView\":1,\"componentType\":5121,\"count\":3,\"type\":\"SCALAR\"}]," +
                "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],\"nodes\":[{\"mesh\":0}]}   ");
            byte[] bin = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 1, 2 };
            var glb = new MemoryStream();
            var w = new BinaryWriter(glb);
            // The 12-byte GLB header holds the magic, version 2 and the total length. 28 is that
            // header plus two 8-byte chunk headers, each a length then a type, placed before the
            // JSON and the binary data.
            w.Write("glTF"u8); w.Write(2); w.Write(28 + json.Length + bin.Length);
            w.Write(json.Length); w.Write(0x4E4F534A); w.Write(json);
            w.Write(bin.Length); w.Write(0x004E4942); w.Write(bin);
            Directory.CreateDirectory(Path.Combine(folder, "Models"));
            File.WriteAllBytes(Path.Combine(folder, "Models", "RTS_Heavy_Bastion.bytes"), glb.ToArray());
            try
            {
                Assert.True(Ember.Presentation.TankA01Model.TryCreate(new GameObject("Parent").transform, 0, out GameObject model));
                // Bytes 1 to 9 become three vertices with z negated, which shows byte components
                // are read one byte apart and the z axis flipped.
                Assert.Equal(new[] { new Vector3(1, 2, -3), new Vector3(4, 5, -6), new Vector3(7, 8, -9) }, model.GetComponentInChildren<MeshFilter>().sharedMesh.vertices);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void FactoryCycleOpensAndClosesTheDoor()
        {
            // Production from frame 1 (4 s), opening 0.5 at 250, reset at 270, production at 280, stopped at 300.
            foreach ((int frames, float doorY, bool playing) in new[] { (60, 2.8f, true), (249, 1f, false), (250, 1.9f, false), (290, 1.3f, true), (300, 1f, false) })
            {
                Run(frames);
                var factory = UnityEngine.Object.FindFirstObjectByType<RTSTankFactory.TankFactoryController>();
                Assert.Equal(doorY, factory.door.localPosition.y, 1);
                Assert.Equal(playing, factory.IsProductionPlaying);
            }
            // Arm_L is read after the last run of 300 frames.
            Assert.Equal(Quaternion.identity, Part("Arm_L").localRotation);
        }

        [Fact]
        public void CraneSwingsTravelsAndSpins()
        {
            // w is t times 2π, so each factor below is a rate in full turns a second.
            float t = Run(125), w = Mathf.PI * 2f * t;
            Near(Quaternion.Euler(0f, Mathf.Sin(w * 0.06f) * 5f, 0f), Part("Crane_Slew"));
            Assert.Equal(1.5f + Mathf.Sin(w * 0.1f) * 1.25f, Part("Crane_Trolley").localPosition.x, 3);
            // The hook moves between -2 and -2 + 1.55 = -0.45. At the low end the cable spans from
            // -0.12 down to -2, centred at -1.06 with length 1.88.
            float hookY = -2f + (0.5f + 0.5f * Mathf.Sin(w * 0.16f - Mathf.PI * 0.5f)) * 1.55f;
            Assert.Equal(hookY, Part("Crane_Hook").localPosition.y, 3);
            Assert.Equal((-0.12f + hookY) / 2f, Part("Crane_Cable").localPosition.y, 3);
            Assert.Equal(-0.12f - hookY, Part("Crane_Cable").localScale.y, 3);
            // 125 frames at 280 degrees a second and 60 frames a second.
            Near(Quaternion.AngleAxis(125 * 280f / 60f, Vector3.up), Part("Fan_3"));
        }
    }
}
