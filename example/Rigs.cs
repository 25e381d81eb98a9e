// The -rigs switch: the rig components written for art that is not in the repository (the Bastion tank,
// the tank factory prefab, the construction yard), each on a rig of empty objects named as the
// component looks them up, run through the frame loop; the moving parts' poses are printed at a few frames.
using System;
using System.Globalization;
using UnityEngine;
using RTSTankFactory;

public static class Rigs
{
    public static int Run(string[] args) => Player.Run(args, Build);

    // The scene: the three rigs and the driver that calls the factory and prints the poses.
    public static void Build()
    {
        var tank = new GameObject("RTS_Heavy_Bastion");
        Transform hull = Part(tank.transform, "Hull_Visual", 0f, 0.5f, 0f);
        Transform turret = Part(hull, "Turret_Yaw", 0f, 0.45f, 0f);
        Part(Part(Part(turret, "Barrel_Pitch", 0f, 0.2f, 0.4f), "Barrel_Recoil", 0f, 0f, 0.6f), "FX_Muzzle", 0f, 0f, 1.6f);
        Part(hull, "Sensor_Yaw", -0.4f, 0.7f, -0.5f);
        for (int i = 0; i < 3; i++)
        {
            Part(tank.transform, "Wheel_L_" + i, -0.9f, 0.3f, 0.8f * (i - 1));
            Part(tank.transform, "Wheel_R_" + i, 0.9f, 0.3f, 0.8f * (i - 1));
        }
        tank.AddComponent<RTSTankA01Controller>();
        tank.AddComponent<RTSTankA01Demo>();

        // The factory's parts are its prefab's serialised fields: they are set while the object is
        // inactive, so Awake captures the home pose from them.
        var factory = new GameObject("RTS_TankFactory");
        factory.SetActive(false);
        var f = factory.AddComponent<TankFactoryController>();
        f.door = Part(factory.transform, "Door", 0f, 1f, -2.2f);
        f.platform = Part(factory.transform, "Platform", 0f, 0.1f, 0f);
        f.armLeft = Part(factory.transform, "Arm_L", -1f, 1.5f, 0f);
        f.armRight = Part(factory.transform, "Arm_R", 1f, 1.5f, 0f);
        f.fanLeft = Part(factory.transform, "Fan_L", -1f, 3f, 1f);
        f.fanRight = Part(factory.transform, "Fan_R", 1f, 3f, 1f);
        f.carrier = Part(f.platform, "Carrier", 0f, 0.2f, 0f);
        f.tankSpawnPoint = Part(f.carrier, "Tank_Spawn", 0f, 0.1f, 0f);
        f.productionDuration = 4f;
        factory.SetActive(true);

        var yard = new GameObject("ConstructionYard");
        Transform trolley = Part(Part(yard.transform, "Crane_Slew", 0f, 4f, 0f), "Crane_Trolley", 1.5f, 0f, 0f);
        Part(trolley, "Crane_Hook", 0f, -2f, 0f);
        Part(trolley, "Crane_Cable", 0f, -1.06f, 0f).gameObject.AddComponent<MeshFilter>().sharedMesh =
            new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.03f, 1f, 0.03f)) };
        for (int i = 1; i <= 3; i++) Part(yard.transform, "Fan_" + i, i - 2f, 2.5f, -1f);
        yard.AddComponent<ConstructionYardMechanicalAnimator>();

        new GameObject("Rig Driver").AddComponent<RigDriver>();
    }

    static Transform Part(Transform parent, string name, float x, float y, float z)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(x, y, z);
        return t;
    }
}

// Calls the tank and the factory at given frames and prints the poses after the frame's updates and
// coroutines; quits after the last printed frame.
class RigDriver : MonoBehaviour
{
    static readonly int[] shown = { 20, 60, 125, 140, 230, 250, 270, 290, 300 };

    void Update()
    {
        var f = FindFirstObjectByType<TankFactoryController>();
        switch (Time.frameCount)
        {
            case 1: f.PlayProduction(); break;
            case 240: FindFirstObjectByType<RTSTankA01Demo>().autoMove = false; FindFirstObjectByType<RTSTankA01Controller>().SetMoveNormalized(0f); break;
            case 250: f.SetProductionOpening(0.5f); break;
            case 270: f.ResetFactory(); break;
            case 280: f.PlayProduction(); break;
            case 300: f.StopProduction(); break;
        }
    }

    void LateUpdate()
    {
        int n = Time.frameCount;
        if (Array.IndexOf(shown, n) < 0) return;
        var f = FindFirstObjectByType<TankFactoryController>();
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "frame {0} ({1:F2} s)\n  tank: wheels {2:F1}/{3:F1}  hull y {4:F3}  turret {5:F1}  barrel {6:F1}  recoil z {7:F3}  sensor {8:F1}\n" +
            "  factory: door y {9:F2}  arms {10:F1}/{11:F1}  platform z {12:F2}  fans {13:F1}/{14:F1}  playing {15}\n" +
            "  crane: slew {16:F2}  trolley x {17:F2}  hook y {18:F2} roll {19:F2}  cable y {20:F2} scale y {21:F2}  fans {22:F1}",
            n, Time.time, Pitch("Wheel_L_0"), Pitch("Wheel_R_2"), Get("Hull_Visual").localPosition.y, Yaw("Turret_Yaw"), Pitch("Barrel_Pitch"),
            Get("Barrel_Recoil").localPosition.z, Yaw("Sensor_Yaw"),
            f.door.localPosition.y, Yaw("Arm_L"), Yaw("Arm_R"), f.platform.localPosition.z, Yaw("Fan_L"), Yaw("Fan_R"), f.IsProductionPlaying,
            Yaw("Crane_Slew"), Get("Crane_Trolley").localPosition.x, Get("Crane_Hook").localPosition.y, Roll("Crane_Hook"),
            Get("Crane_Cable").localPosition.y, Get("Crane_Cable").localScale.y, Yaw("Fan_1")));
        if (n == shown[shown.Length - 1]) Application.Quit();
    }

    static Transform Get(string name) => GameObject.Find(name).transform;

    // Local angles in degrees (-180..180) about Y, X and Z.
    static float Yaw(string name) { Vector3 v = Get(name).localRotation * Vector3.forward; return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg; }
    static float Pitch(string name) { Vector3 v = Get(name).localRotation * Vector3.forward; return Mathf.Atan2(-v.y, v.z) * Mathf.Rad2Deg; }
    static float Roll(string name) { Vector3 v = Get(name).localRotation * Vector3.right; return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg; }
}
