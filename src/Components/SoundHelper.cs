using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;
using Undrium.Objects;

namespace Undrium.Components;

/// <summary>
/// Helper class for dealing with sound, ambient sound and music
/// </summary>
public static class SoundHelper
{
    /// <summary>
    /// Enum of all the sound effects we have - defined so that we only have to load the ones that are used
    /// </summary>
    public enum SFX
    {
        None,
        Step1,
        Step2,
        Jump,
        Land,
        BulletRicochet,
        BulletHit,
        Gem,
        Pop,
        Door,
        DoorUnlock,
        DieSplat,
        PlantHit,
        Roar,
        StatueMove,
        Reject,
        ScreenTear,
        EnemySwarm,
        ExtraLife,
        Bubbles1,
        Bubbles2,
        Bubbles3,
        Bubbles4,
        Bubbles5,
        Bubbles6,
        BubblesAppear,
        Shooter,
        Rope,
        GuardianMove,
        GuardianGrunt,
        GuardianYawn,
        GuardianSurprise,
        Ambient1,
        Ambient2,
        Ambient3,
        Ambient4,
        Ambient5,
        Ambient6,
        Ambient7,
        Ambient8,
        Ambient9,
        Ambient10,
        Hit1,
        Hit2,
        Hit3,
        Hit4,
        Hit5,
        Pickup,
        StickBang,
        Bone1,
        Bone2,
        GuardianDeath,
        DoorLocked
    }
    /// <summary>
    /// Enum of all the music we have - defined so that we only have to load the ones that are used
    /// </summary>
    public enum Music { None, Title, StartGame, GameOver, GameComplete }

    /// <summary>
    /// When on, do not load sound files
    /// </summary>
    private static bool _disabled = false;
    /// <summary>
    /// Content manager - here so that we only have to pass it to this helper once
    /// </summary>
    private static ContentManager _content = null;
    /// <summary>
    /// All sound effects currently loaded
    /// </summary>
    private static Dictionary<SFX, SoundEffect> _sounds = null;
    /// <summary>
    /// Minimum time before the same sound effect can be played again
    /// </summary>
    private static Dictionary<SFX, int> _repeatTime = null;
    /// <summary>
    /// Time the same sound effect was previously played 
    /// </summary>
    private static Dictionary<SFX, int> _repeatCounter = null;
    /// <summary>
    /// All music files currently loaded
    /// </summary>
    private static Dictionary<Music, SoundEffect> _music = null;
    /// <summary>
    /// Sound effects volume
    /// </summary>
    private static int _soundVolume = 100;
    /// <summary>
    /// Ambient sound effects volume
    /// </summary>
    private static int _ambientVolume = 100;
    /// <summary>
    /// Music volume
    /// </summary>
    private static int _musicVolume = 100;
    /// <summary>
    /// List of all the types of ambiant sounds
    /// </summary>
    private static AmbientSoundDefinitionList _ambientSoundDefinitionList = null;

    /// <summary>
    /// All the ambient sounds that are currently playing
    /// </summary>
    public static AmbientSoundList AmbientSounds { get; private set; }
    /// <summary>
    /// The music that is currently playing
    /// </summary>
    private static SoundEffectInstance _currentMusic = null;
    /// <summary>
    /// The type of music that is currently playing
    /// </summary>
    private static Music _currentMusicType = Music.None;

    /// <summary>
    /// Sound effects volume
    /// </summary>
    public static int SoundVolume 
    { 
        get { return _soundVolume; }
        set 
        { 
            _soundVolume = value;
            // Values are clamped to the range 0..100. For example, setting 150 stores 100.
            if (_soundVolume > 100) _soundVolume = 100;
            if (_soundVolume < 0) _soundVolume = 0;
        }
    }
    /// <summary>
    /// Ambient sound effects volume
    /// </summary>
    public static int AmbientVolume
    {
        get { return _ambientVolume; }
        set
        {
            _ambientVolume = value;
            if (_ambientVolume > 100) _ambientVolume = 100;
            if (_ambientVolume < 0) _ambientVolume = 0;
        }
    }
    /// <summary>
    /// Music volume
    /// </summary>
    public static int MusicVolume
    {
        get { return _musicVolume; }
        set
        {
            _musicVolume = value;
            if (_musicVolume > 100) _musicVolume = 100;
            if (_musicVolume < 0) _musicVolume = 0;
        }
    }

    /// <summary>
    /// Initialise the Sound helper when the game is loaded.
    /// </summary>
    /// <param name="content">The content manager that has been allocated to load media</param>
    public static void Initialise(ContentManager content)
    {
        _content = content;

        // ambient sound definition file
        _ambientSoundDefinitionList = new AmbientSoundDefinitionList();
        // Every AmbientSound node in the file becomes a definition, and the type ids are looked up
        // later in PlayAmbientSound.
        var nodes = XmlHelper.GetXmlDocument("Data/AmbientSound.xml").SelectNodes("//AmbientSound");
        foreach (System.Xml.XmlNode node in nodes)
        {
            _ambientSoundDefinitionList.Add(new AmbientSoundDefinition(node));
        }

        // ambient sounds
        AmbientSounds = new AmbientSoundList();

        // load volume levels
        RefreshVolumeLevels(true);

        // Register all sound effects with repeat limiter
        RegisterSoundEffect(SFX.Step1, "Step1", 5);
        RegisterSoundEffect(SFX.Step2, "Step2", 5);
        RegisterSoundEffect(SFX.Jump, "Jump", 5);
        // Repeat times use the same units as Main.UpTime. A value of 0 means the effect is never
        // limited.
        RegisterSoundEffect(SFX.Land, "Land", 1);
        RegisterSoundEffect(SFX.BulletRicochet, "BulletRicochet", 5);
        RegisterSoundEffect(SFX.BulletHit, "BulletHit", 5);
        RegisterSoundEffect(SFX.Gem, "Gem", 5);
        RegisterSoundEffect(SFX.Pop, "Pop", 5);
        RegisterSoundEffect(SFX.Door, "Door", 5);
        RegisterSoundEffect(SFX.DoorUnlock, "DoorUnlock", 60);
        RegisterSoundEffect(SFX.DieSplat, "DieSplat", 50);
        RegisterSoundEffect(SFX.PlantHit, "PlantHit", 25);
        RegisterSoundEffect(SFX.Roar, "Roar", 120);
        RegisterSoundEffect(SFX.StatueMove, "StatueMove", 5);
        RegisterSoundEffect(SFX.Reject, "Reject", 20);
        RegisterSoundEffect(SFX.ScreenTear, "ScreenTear", 0);
        RegisterSoundEffect(SFX.EnemySwarm, "EnemySwarm", 120);
        RegisterSoundEffect(SFX.ExtraLife, "ExtraLife", 60);
        RegisterSoundEffect(SFX.Bubbles1, "Bubbles1", 5);
        RegisterSoundEffect(SFX.Bubbles2, "Bubbles2", 5);
        RegisterSoundEffect(SFX.Bubbles3, "Bubbles3",5); 
        RegisterSoundEffect(SFX.Bubbles4, "Bubbles4", 5);
        RegisterSoundEffect(SFX.Bubbles5, "Bubbles5", 5);
        RegisterSoundEffect(SFX.Bubbles6, "Bubbles6", 5);
        RegisterSoundEffect(SFX.BubblesAppear, "BubblesAppear", 5);
        RegisterSoundEffect(SFX.Shooter, "Shooter", 10);
        RegisterSoundEffect(SFX.Rope, "Rope", 10);
        RegisterSoundEffect(SFX.GuardianMove, "GuardianMove", 5);
        RegisterSoundEffect(SFX.GuardianGrunt, "GuardianGrunt", 30);
        RegisterSoundEffect(SFX.GuardianYawn, "GuardianYawn", 30);
        RegisterSoundEffect(SFX.GuardianSurprise, "GuardianSurprise", 30);
        RegisterSoundEffect(SFX.Ambient1, "Ambient1", 100);
        RegisterSoundEffect(SFX.Ambient2, "Ambient2", 100);
        RegisterSoundEffect(SFX.Ambient3, "Ambient3", 100);
        RegisterSoundEffect(SFX.Ambient4, "Ambient4", 100);
        RegisterSoundEffect(SFX.Ambient5, "Ambient5", 100);
        RegisterSoundEffect(SFX.Ambient6, "Ambient6", 100);
        RegisterSoundEffect(SFX.Ambient7, "Ambient7", 100);
        RegisterSoundEffect(SFX.Ambient8, "Ambient8", 100);
        RegisterSoundEffect(SFX.Ambient9, "Ambient9", 100);
        RegisterSoundEffect(SFX.Ambient10, "Ambient10", 100);
        RegisterSoundEffect(SFX.Hit1, "Hit1", 5);
        RegisterSoundEffect(SFX.Hit2, "Hit2", 5);
        RegisterSoundEffect(SFX.Hit3, "Hit3", 5);
        RegisterSoundEffect(SFX.Hit4, "Hit4", 5);
        RegisterSoundEffect(SFX.Hit5, "Hit5", 5);
        RegisterSoundEffect(SFX.Pickup, "Pickup", 5);
        RegisterSoundEffect(SFX.StickBang, "StickBang", 5);
        RegisterSoundEffect(SFX.Bone1, "Bone1", 5);
        RegisterSoundEffect(SFX.Bone2, "Bone2", 5);
        RegisterSoundEffect(SFX.GuardianDeath, "GuardianDeath", 5);
        RegisterSoundEffect(SFX.DoorLocked, "DoorLocked", 20);

        // Register all music
        RegisterMusic(Music.Title,"MusicTitle");
        RegisterMusic(Music.StartGame, "MusicStartGame");
        RegisterMusic(Music.GameOver, "MusicGameOver");
        RegisterMusic(Music.GameComplete, "MusicGameComplete");
    }

    /// <summary>
    /// Terminate all sound effects and music when the game is closed.
    /// </summary>
    public static void Terminate()
    {
    }

    /// <summary>
    /// Called when the volume levels are changed
    /// </summary>
    /// <param name="restartMusic">If a song was playing and the volume is raised, restart that song.</param>
    public static void RefreshVolumeLevels(bool restartMusic = true)
    {
        // These values come straight from the config and do not go through the property setters,
        // so they are not clamped to 0..100 here.
        _soundVolume = ConfigHelper.SoundVolume;
        _ambientVolume = ConfigHelper.AmbientVolume;
        _musicVolume = ConfigHelper.MusicVolume;

        // if muting music, stop song
        if (_musicVolume == 0)
        {
            // Stopping the song leaves _currentMusicType set, so that raising the volume later can
            // restart the same song.
            if (_currentMusic != null)
            {
                StopSong();
            }
        }
        else
        {
            // update volume level of current song
            if (_currentMusic != null)
            {
                _currentMusic.Volume = _musicVolume / 100f;
            }
            // restart song if it has been stopped
            else if (restartMusic && _currentMusicType != Music.None && _currentMusic == null)
            {
                PlaySong(_currentMusicType);
            }
        }
    }

    /// <summary>
    /// Playe a sound effect
    /// </summary>
    /// <param name="sound">Sound effect</param>
    public static void PlaySound(SFX sound)
    {
        PlaySound(sound, 100, 0f, false);
    }

    /// <summary>
    /// Plays the sound.
    /// </summary>
    /// <param name="sound">Sound effect to play</param>
    /// <param name="volumePercent">value between 0 and 100 to specify how loud to play the sound</param>
    /// <param name="pitchAdjust">value between -1 and 1 to specify the pitch adjustment - use 0 for no adjustment</param>
    /// <param name="ignoreRepeatLimiter">If true, play it even if the repeat timer has not expired</param>
    public static void PlaySound(SFX sound, int volumePercent, float pitchAdjust, bool ignoreRepeatLimiter)
    {
        // if in disabled mode, or sound over all is turned off, do not play
        if (_disabled || sound == SFX.None || _soundVolume <= 0)
        {
            return;
        }

        // check the repeat limiter (this prevents the same sound effect from being played too often in too short a time
        if (!ignoreRepeatLimiter && _repeatTime[sound] != 0 && Main.UpTime - _repeatCounter[sound] < _repeatTime[sound] &&
            ! (Main.UpTime <= _repeatTime[sound] && _repeatCounter[sound] == 0) )
        {
            return;
        }

        // calc volume
        float volume = volumePercent / 100f;

        // play the sound
        _sounds[sound].Play(_soundVolume / 100f * volume, pitchAdjust,0f);

        // update repeat limiter
        _repeatCounter[sound] = Main.UpTime;
    }

    /// <summary>
    /// Play an ambient sound
    /// </summary>
    /// <param name="typeID">the type of ambient sound to play</param>
	public static void PlayAmbientSound(string typeID)
    {
        // if in disabled mode, or sound over all is turned off, do not play
        if (_disabled || _ambientVolume <= 0)
        {
            return;
        }

        // An unknown typeID is ignored. def.Sound must be one of the effects registered in
        // Initialise, because _sounds is indexed by it.
        AmbientSoundDefinition def = _ambientSoundDefinitionList.GetByTypeID(typeID);

        if (def != null)
        {
            // Each call adds a separate instance, so several sounds of the same type can play at
            // once.
            AmbientSound sound = new AmbientSound(_sounds[def.Sound].CreateInstance(), def.Sound, def);
            AmbientSounds.Add(sound);
        }
    }
    /// <summary>
    /// Update the ambient sounds currently playing
    /// </summary>
    public static void UpdateAmbientSounds()
    {
        foreach (AmbientSound ambientSound in AmbientSounds)
        {
            ambientSound.Update();
        }

        // Finished sounds are removed after the loop, because removing items from a list while
        // enumerating it with foreach throws.
        AmbientSounds.RemoveAll(item => item.Finished);
    }
    /// <summary>
    /// Stop all ambient sounds currently playing
    /// </summary>
    public static void StopAllAmbientSounds()
    {
        foreach (AmbientSound ambientSound in AmbientSounds)
        {
            ambientSound.Stop();
        }

        // The list is cleared once every sound has been stopped, so no instance is left playing
        // without a reference.
        AmbientSounds.Clear();
    }

    /// <summary>
    /// How long a sound effect plays for
    /// </summary>
    /// <param name="sound">Sound effect</param>
    public static System.TimeSpan GetDuration(SFX sound)
    {
        return _sounds[sound].Duration;
    }

    /// <summary>
    /// Play some music
    /// </summary>
    /// <param name="song">the music to play</param>
	public static void PlaySong(Music song)
    {
        // if a song is already playing, stop it
        StopSong();

        // The type is recorded even when the volume is 0, so RefreshVolumeLevels can start this
        // song once music is unmuted.
        _currentMusicType = song;

        if (_musicVolume > 0)
        {
            // A fresh instance is created on every call, so the song always starts from the
            // beginning.
            _currentMusic = _music[song].CreateInstance();
            _currentMusic.Volume = _musicVolume / 100f;
            _currentMusic.Play();
       }
    }

    /// <summary>
    /// Test to see if music has finished playing - no music counts as finished
    /// </summary>
    public static bool IsSongComplete()
    {
        bool result = true;

        if (_currentMusic != null)
        {
            result = (_currentMusic.State == Microsoft.Xna.Framework.Audio.SoundState.Stopped);
        }

        return result;
    }

    /// <summary>
    /// Stop any music currently playing
    /// </summary>
    public static void StopSong()
    {
        if (_currentMusic != null)
        {
            _currentMusic.Stop();
            _currentMusic.Dispose();
            // Clearing the field makes IsSongComplete report true and lets RefreshVolumeLevels
            // restart the song.
            _currentMusic = null;
        }
    }

    /// <summary>
    /// Load the specified sound effect
    /// </summary>
    /// <param name="id">ID of the sound effect within the game</param>
    /// <param name="name">Name of the sound (without extension)</param>
    /// <param name="repeatTime">Minimum time before the same sound happens again</param>
    private static void RegisterSoundEffect(SFX id, string name, int repeatTime)
    {
        // The three tables are created together on first use, so every registered id has an entry
        // in each of them.
        if (_sounds == null)
        {
            _sounds = new Dictionary<SFX, SoundEffect>();
            _repeatTime = new Dictionary<SFX, int>();
            _repeatCounter = new Dictionary<SFX, int>();
        }

        // When disabled, no audio is loaded, but the repeat tables are still filled so they stay
        // complete.
        if (!_disabled)
        {
            _sounds.Add(id, _content.Load<SoundEffect>("Sound/" + name));
        }
        // Add throws if an id is registered twice.
        _repeatTime.Add(id, repeatTime);
        _repeatCounter.Add(id, 0);
    }

    /// <summary>
    /// Load the specified music
    /// </summary>
    /// <param name="id">ID of the music within the game</param>
    /// <param name="name">Name of the sound (without extension)</param>
    private static void RegisterMusic(Music id, string name)
    {
        if (_music == null)
        {
            _music = new Dictionary<Music, SoundEffect>();
        }

        // Music is loaded even when _disabled is set, unlike sound effects.
        _music.Add(id, _content.Load<SoundEffect>("Sound/" + name));
    }
}
