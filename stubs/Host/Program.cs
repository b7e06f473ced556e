// Stand-in for the game and its mod loader at run time: builds the game stand-in's scene, loads the
// plugins through the BepInEx stand-in, sails the player and steps the engine stand-in's frames,
// printing the plugins' log and a status line per in-game interval.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    const string Usage = @"Usage: Host [options]
  --seconds N        how long to run, in seconds of game time (default 600)
  --step S           seconds per frame (default 0.5)
  --every S          seconds between status lines (default 60)
  --start X,Z        where the player starts, in metres (default 0,0)
  --latitude L       the latitude at the world's origin (default 30; 9000 m a degree)
  --course DEG       the course sailed, degrees from north (default 0)
  --speed M          the speed sailed, metres a second (default 8)
  --hour H           the hour the game starts at (default 12)
  --load FILE        load this save at the start
  --save FILE        write a save at the end
  --plugins          also load the stand-ins of the other plugins (Climate, wind configurator, Wind Totem,
                     Mariners HUD, navigation suite, Realistic Skies, Alternative Ocean Color, Crest,
                     Configuration Manager)
  --draw-settings    draw the settings' custom drawers once (Configuration Manager stand-in) and print them
  --menu-at S        go back to the game's main menu S seconds into the run (the session ends; frames go on)
  --orb FROM,TO,W    with --plugins: raise the Wind Totem's orb from FROM to TO seconds, holding a wind of W m/s
                     along the course
  --totem FROM,TO,A  use the game's storm totem from FROM to TO seconds at attraction A (above 0 pushes storms
                     away, below 0 pulls them)";

    static int Main(string[] args)
    {
        float seconds = 600f, step = 0.5f, every = 60f, latitude = 30f, course = 0f, speed = 8f, hour = 12f;
        Vector3 start = Vector3.zero;
        string load = null, save = null;
        bool plugins = false, draw = false;
        float menuAt = float.MaxValue;
        float[] orb = null, totem = null;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--seconds": seconds = Number(args[++i]); break;
                    case "--step": step = Number(args[++i]); break;
                    case "--every": every = Number(args[++i]); break;
                    case "--start":
                        string[] xz = args[++i].Split(',');
                        start = new Vector3(Number(xz[0]), 0f, Number(xz[1]));
                        break;
                    case "--latitude": latitude = Number(args[++i]); break;
                    case "--course": course = Number(args[++i]); break;
                    case "--speed": speed = Number(args[++i]); break;
                    case "--hour": hour = Number(args[++i]); break;
                    case "--load": load = args[++i]; break;
                    case "--save": save = args[++i]; break;
                    case "--plugins": plugins = true; break;
                    case "--draw-settings": draw = true; plugins = true; break;
                    case "--menu-at": menuAt = Number(args[++i]); break;
                    case "--orb": orb = Numbers(args[++i]); break;
                    case "--totem": totem = Numbers(args[++i]); break;
                    default: Console.WriteLine(Usage); return args[i] == "--help" ? 0 : 2;
                }
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
        {
            Console.WriteLine(Usage);
            return 2;
        }

        string root = AppContext.BaseDirectory;
        BepInEx.Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        EngineLoop.Reset();
        GameScene scene = GameScene.Build(new GameSceneOptions { playerPosition = start, hour = hour, latitude = latitude });
        if (plugins)
        {
            Chainloader.LoadPlugins(Path.Combine(root, "BepInEx", "stand-ins"));
            // Crest is part of the game where those plugins run; its ocean gives the sea level.
            new GameObject("Crest Ocean").AddComponent(Type.GetType("Crest.OceanRenderer, StandInPlugins", true));
        }
        Chainloader.LoadPlugins(Path.Combine(root, "BepInEx", "plugins"));
        if (load != null)
        {
            scene.SaveLoad.LoadGame(load);
            Console.WriteLine("Loaded " + load);
        }
        Vector3 heading = Quaternion.Euler(0f, course, 0f) * Vector3.forward;
        float next = 0f;
        GameObject orbObject = null;
        for (float time = 0f; time <= seconds; time += step)
        {
            if (time >= menuAt && GameState.playing)
            {
                GameState.playing = false;
                Say(time, "back to the main menu");
            }
            if (totem != null)
            {
                WeatherStorms.totemAttraction = time >= totem[0] && time < totem[1] ? totem[2] : 0f;
            }
            if (orb != null && plugins && (time >= orb[0] && time < orb[1]) != (orbObject != null))
            {
                // The orb holds its wind while it exists; lowering it destroys it and releases the wind.
                Type hold = Type.GetType("WindTotem.WindHold, StandInPlugins", true);
                if (orbObject == null)
                {
                    orbObject = new GameObject("Wind Totem Orb");
                    hold.GetMethod("Hold").Invoke(null, new object[] { orbObject, heading * orb[2] });
                    Say(time, "Wind Totem orb raised");
                }
                else
                {
                    UnityEngine.Object.Destroy(orbObject);
                    orbObject = null;
                    hold.GetMethod("Release").Invoke(null, null);
                    Say(time, "Wind Totem orb lowered");
                }
            }
            scene.Player.position += heading * speed * step;
            scene.Player.rotation = Quaternion.Euler(0f, course, 0f);
            EngineLoop.Step(step);
            WatchThunder(time);
            // After the first frame, once every plugin has started and the storms are made.
            if (draw)
            {
                DrawSettings();
                draw = false;
            }
            if (time >= next)
            {
                next += every;
                Console.WriteLine(Status(scene, time) + (plugins ? Others(scene) : ""));
            }
        }

        if (save != null)
        {
            scene.SaveLoad.SaveGame(save);
            Console.WriteLine("Saved " + save);
        }
        return 0;
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static void Say(float time, string text) => Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0,5:0}s] {1}", time, text));

    static float[] Numbers(string text)
    {
        float[] numbers = text.Split(',').Select(Number).ToArray();
        return numbers.Length == 3 ? numbers : throw new FormatException();
    }

    static void DrawSettings()
    {
        object manager = Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
        MethodInfo drawAll = manager.GetType().GetMethod("DrawCustomDrawers");
        // Twice: the first draw shows each drawer's header, which is then answered with a click to
        // open it.
        drawAll.Invoke(manager, null);
        foreach (GUILayout.Control control in GUILayout.Drawn.Where(c => c.Kind == "Button" && c.Text.StartsWith("[+]")))
        {
            GUILayout.Answer(control.Text, true);
        }
        GUILayout.ClearDrawn();
        drawAll.Invoke(manager, null);
        GUILayout.ClearDrawn();
        drawAll.Invoke(manager, null);
        Console.WriteLine("Settings drawn by the Configuration Manager:");
        foreach (GUILayout.Control control in GUILayout.Drawn)
        {
            Console.WriteLine("  " + control.Kind + (control.Text != null ? " \"" + control.Text + "\"" : "") + (control.Value != null ? " = " + control.Value : ""));
        }
    }

    static string Status(GameScene scene, float time)
    {
        WanderingStorm storm = scene.WeatherStorms.GetCurrentStorm();
        string current = storm != null && storm.active && WeatherStorms.currentStormDistance < 1e7f
            ? storm.name + " at " + WeatherStorms.currentStormDistance.ToString("0") + " m"
            : "no storm";
        Vector3 target = Private<Vector3>(scene.Wind, "currentWindTarget");
        Vector3 gust = Private<Vector3>(scene.Wind, "currentGustTarget");
        float compass = Mathf.DeltaAngle(0f, scene.Compass.transform.eulerAngles.y - scene.Player.eulerAngles.y);
        AudioSource music = UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.name == "Better Storm storm music");
        return string.Format(CultureInfo.InvariantCulture,
            "[{0,5:0}s] {1:00}:{2:00} lat {3:0.00} | {4} | wind {5:0.0} target {6:0.0} gust {7:0.0} | rain {8:0.00} sound {15:0.00}{9}{10}{11} | fog {12:0.0000} | compass {13:+0;-0;0} | music {14}",
            time, Mathf.Floor(scene.Sun.globalTime), Mathf.Floor(scene.Sun.globalTime % 1f * 60f), Globe.LatitudeOf(scene.Player.position),
            current, Wind.currentWind.magnitude, target.magnitude, gust.magnitude, GameState.rainIntensity,
            Rate("Better Storm Rain", " storm rain"), Rate("Better Storm Snow", " snow"), Rate("Better Storm Sand", " sand"),
            RenderSettings.fogDensity, compass,
            music != null && music.clip != null ? music.clip.name + " " + (music.isPlaying ? "playing" : "stopped") + " vol " + music.volume.ToString("0.00", CultureInfo.InvariantCulture) : "none",
            scene.Rain.outerRain.GetComponent<AudioSource>().volume);
    }

    static readonly Dictionary<AudioSource, float> waiting = new Dictionary<AudioSource, float>();

    // A strike near enough to be heard shows as a pooled thunder source starting to play at the
    // strike's point; its thunder as that source advancing once its delay has passed.
    static void WatchThunder(float time)
    {
        AudioSource[] pool = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.name.StartsWith("Better Storm thunder")).ToArray();
        foreach (AudioSource source in pool)
        {
            if (!source.isPlaying)
            {
                waiting.Remove(source);
                continue;
            }
            if (!waiting.ContainsKey(source))
            {
                waiting[source] = time;
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0,5:0}s] strike {1:0} m away; thunder pool {2} sources, {3} playing",
                    time, Vector3.Distance(source.transform.position, Refs.observerMirror.position), pool.Length, pool.Count(s => s.isPlaying)));
            }
            if (waiting[source] >= 0f && source.time > 0f)
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0,5:0}s] thunder heard {1:0.0} s after its strike", time, time - waiting[source]));
                waiting[source] = -1f;
            }
        }
    }

    // What the other plugins show: the HUD's heading and clock, the navigation suite's card, the
    // realistic stars' alpha and the sea's colour.
    static string Others(GameScene scene)
    {
        EngineLoop.DrawGui();
        string hud = string.Join(" ", GUILayout.Drawn.Where(c => c.Kind == "Label" && (c.Text.StartsWith("Heading") || c.Text.StartsWith("Time"))).Select(c => c.Text));
        GameObject card = GameObject.Find("Card");
        GameObject stars = GameObject.Find("Realistic Stars");
        Color sea = scene.Ocean.GetComponent<Renderer>().sharedMaterial.GetColor("_SkyBase");
        return string.Format(CultureInfo.InvariantCulture, " | hud {0} | card {1:+0;-0;0} | stars {2:0.00} | sea {3:0.00},{4:0.00},{5:0.00}",
            hud, card != null ? Mathf.DeltaAngle(0f, card.transform.eulerAngles.y) : 0f,
            stars != null ? stars.GetComponent<Renderer>().sharedMaterial.color.a : 0f, sea.r, sea.g, sea.b);
    }

    static string Rate(string name, string label)
    {
        GameObject system = GameObject.Find(name);
        ParticleSystem particles = system != null ? system.GetComponent<ParticleSystem>() : null;
        return particles != null
            ? label + " " + particles.emission.rateOverTime.constant.ToString("0", CultureInfo.InvariantCulture) + "/s (" + particles.particleCount + ")"
            : "";
    }

    static T Private<T>(object owner, string field)
        => (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
}
