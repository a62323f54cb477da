using System;
using Undrium.Components;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Undrium.Objects
{
	/// <summary>
	/// Holds one short-lived effect. Its type picks the motion, lifetime, fade and animation once,
	/// at construction. After that, Update advances it one step per call and Draw renders it until
	/// Dead is set. Screen y grows downward, so negative angles point up.
	/// </summary>
	public class Particle
	{
		// Particle Movement Types

		public enum ParticleMovementTypes
        {
			Manual,		// Controlled manually by code
			Gravity,	// Pulled down by gravity
			Wind,		// Blown around by wind
			Decellerate,// Slows down and stops
			Flying		// Floats about using turning speed
        }

		// Particle Types

		public enum ParticleTypes
        {
			None,
			LandingDust,
			BubbleCrater,
			BubbleSplash,
			BubbleBurst,
			LandingDustCaves,
			AirParticle1,
			AirParticle2,
			AirParticle3,
			AirParticle4,
			AirParticle5,
			Heart,
			Gem,
			BulletRicochetFloorLeft,
			BulletRicochetFloorRight,
			BulletRicochetCeilingLeft,
			BulletRicochetCeilingRight,
			BulletHitLeft,
			BulletHitRight,
			BulletHitDown,
			BulletHitCeiling,
			FlameTrail,
			ExplosionLarge,
			ExplosionSmall,
			ProjectileHitLeft,
			ProjectileHitRight,
			BaddieSpark1,
			BaddieSpark2,
			PickupSpark,
			DeathParticle,
			DeathJellyFish,
			DeathJellyFishHead,
			DeathSpinner,
			DeathSpark,
			DeathBlob,
			DeathBlob2,
			DeathGhost,
			DeathGhostEyes,
			ArrowTrail,
			GuardianDeath,
			Locked,
			LogoBubbles1,
			LogoBubbles2,
			LogoBubbles3,
			Escape,
			Lightning,
		}

		// Angles

		static float _angleUp = -Utility.HALFPI;
		static float _angleDown = Utility.HALFPI;
		static float _angleLeft = (float)Math.PI;
		static float _angleRight = 0.0f;

		public static float AngleUp { get { return _angleUp; } }
		public static float AngleDown { get { return _angleDown; } }
		public static float AngleLeft { get { return _angleLeft; } }
		public static float AngleRight { get { return _angleRight; } }
		/// <summary>
		/// Shared by every particle. All Wind particles steer toward this same value each update.
		/// </summary>
		public static float WindAngle { get; set; }

		// Base Properties
		public ParticleTypes ParticleType { get; private set; }
		public ParticleMovementTypes MovementType { get; private set; }
		public Animation CurrentAnimation { get; set; }

		// Position
		public Vector2 Position { get; set; } = Vector2.Zero;

		// Angle
		public float Angle { get; set; }
		public float AngleChangeSpeed { get; set; }

		// Speed
		public float Speed { get; set; }
		public float SpeedX { get; set; }
		public float SpeedY { get; set; }

		// Life
		public int Life { get; set; }
		public bool Dead { get; set; }
		public int FadeOutLifeTrigger { get; set; }

		// Opacity
		public float Opacity { get; set; } = 1.0f;
		public float OpacityMax { get; set; } = 1.0f;
		public float FadeOutRate { get; set; }
		public float FadeInRate { get; set; }

		// Weight
		public float Weight { get; set; } = 1.0f;

		// Special
		public float DecellerationRate { get; set; }

		// Delay
		public int Delay { get; set; }

		/// <summary>
		/// Initialiser
		/// </summary>
		/// <param name="particleType"></param>
		public Particle(int x, int y, ParticleTypes particleType)
		{
			// Set position
			ParticleType = particleType;
			Position = new Vector2(x, y);

			// Initialise particle settings
			Initialise(string.Empty);
		}

		/// <summary>
		/// Initialiser
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="particleType"></param>
		public Particle(int x, int y, ParticleTypes particleType, string parameter)
		{
			// Set position
			ParticleType = particleType;
			Position = new Vector2(x, y);

			// Initialise particle settings
			Initialise(parameter);
		}

		/// <summary>
		/// Get diagnostic information
		/// </summary>
		/// <returns></returns>
		public string GetDiagnosticInformation()
        {
			string report = string.Empty;

			report += $"Type: {ParticleType}\n";
			report += $"Speed: {Speed}\n";
			report += $"Axis Speed: {SpeedX}, {SpeedY}\n";
			report += $"Life: {Life}\n";
			report += $"Opacity: {Opacity}\n";
			report += $"Opacity Max: {OpacityMax}\n";
			report += $"Fade Out Life Trigger: {FadeOutLifeTrigger}\n";
			report += $"Fade Out Rate: {FadeOutRate}\n";
			report += $"Fade In Rate: {FadeInRate}\n";

			return report;
		}

		/// <summary>
		/// Set particle animation
		/// </summary>
		/// <param name="animationTypeID"></param>
		public void SetAnimation(string animationTypeID)
        {
			CurrentAnimation = AnimationHelper.CreateAnimationFromDefinition(animationTypeID);
        }

		/// <summary>
		/// Update particle
		/// </summary>
		public void Update(bool ignoreViewCheck)
		{
			// Delay
			if (Delay == 0)
			{
				// Update animaton
				CurrentAnimation.Update();

				// Reduce life
				Life--;
				// Life is decremented before this test, so a particle created with Life 60 moves
				// on 59 updates and is marked dead on the 60th. The in-view test uses margins of
				// 250 and 50 as passed to MapHelper. Once Dead is set, movement is skipped, but
				// fading still runs this update.
				if (Life <= 0 || (!MapHelper.IsPointInView(Position, 250, 50) && !ignoreViewCheck))
					Dead = true;
				else
				{
					// Move according to movement type
					switch (MovementType)
					{
						// Manual particles have no case here. They keep their position unless
						// outside code moves them.
						case ParticleMovementTypes.Gravity:
							ProcessMovement_Gravity();
							break;

						case ParticleMovementTypes.Wind:
							ProcessMovement_Wind();
							break;

						case ParticleMovementTypes.Flying:
							ProcessMovement_Flying();
							break;

						case ParticleMovementTypes.Decellerate:
							ProcessMovement_Decellerate();
							break;
					}
				}

				// Fade out
				if (FadeOutRate != 0.0f && Life <= FadeOutLifeTrigger)
					Opacity += FadeOutRate;
				else if (FadeInRate != 0 && Opacity < 1.0f)
					Opacity += FadeInRate;
				// Clamp opacity to 0..OpacityMax. For example, AirParticle1 with OpacityMax 0.4
				// fades in by 0.02 per update. It reaches 0.4 after 20 updates and is held there
				// by this clamp.
				if (Opacity < 0.0f)
					Opacity = 0.0f;
				if (Opacity > OpacityMax)
					Opacity = OpacityMax;
			}
			else
            {
				// Counts down one per update. This staggers particles spawned together so they
				// appear on later frames.
				Delay--;
            }
		}

		/// <summary>
		/// Draw
		/// </summary>
		public void Draw(Color colour, bool ignoreMapOffset)
		{
			// Delay
			if (Delay == 0)
			{
				// Frame ID
				int frameID = CurrentAnimation.AnimationFrames[CurrentAnimation.FrameIndex];

				// Offset from map
				int offsetX = ignoreMapOffset ? 0 : MapHelper.OffsetX;
				int offsetY = ignoreMapOffset ? 0 : MapHelper.OffsetY;

				// Calculate source/destination rectangle
				Rectangle source = new Rectangle(CurrentAnimation.FrameSet[frameID].X, CurrentAnimation.FrameSet[frameID].Y, CurrentAnimation.FrameSet[frameID].Width, CurrentAnimation.FrameSet[frameID].Height);
				// The destination is twice the source frame size, so sprites are drawn at 2x scale
				// with Position as the top-left corner.
				Rectangle destination = new Rectangle((int)Position.X - offsetX, (int)Position.Y - offsetY, CurrentAnimation.FrameSet[frameID].Width * 2, CurrentAnimation.FrameSet[frameID].Height * 2);

				// Draw
				GraphicsHelper.Draw(GraphicsHelper.Particles, source, destination, colour * Opacity);
			}
		}

		/// <summary>
		/// Set up particle
		/// </summary>
		/// <param name="parameter"></param>
		private void Initialise(string parameter)
		{
			switch (ParticleType)
			{
				// Left with no movement type, life or animation. Callers must configure such a
				// particle themselves before updating it.
				default:
					break;

				case ParticleTypes.LandingDust:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = 60;

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp - 0.4f, _angleUp + 0.4f);

					// Speed
					Speed = Utility.GetRandomFloat(0.3f, 0.6f);

					// Fade Out
					OpacityMax = 0.75f;
					FadeOutLifeTrigger = 50;
					// The rate is chosen so opacity falls from OpacityMax to zero over exactly the
					// trigger's remaining updates. For example, -0.75 / 50 = -0.015 per update.
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 0.2f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("DustParticle");

					break;

				case ParticleTypes.LandingDustCaves:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = 60;

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp - 0.4f, _angleUp + 0.4f);

					// Speed
					Speed = Utility.GetRandomFloat(0.3f, 0.6f);

					// Fade Out
					OpacityMax = 1;
					FadeOutLifeTrigger = 30;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 0.2f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("CaveDustParticle");

					break;

				case ParticleTypes.BubbleCrater:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(50, 80);

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = Utility.GetRandomFloat(0.5f, 1.2f);

					// Fade Out
					OpacityMax = 1.0f;
					// A fraction of the random life, truncated. For example, Life 50 gives a
					// trigger of 12 and a rate of about -0.083. With the smallest lives of other
					// types the trigger can reach zero, making the float division produce an
					// infinite rate.
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 0.4f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("BubbleParticle");

					break;

				case ParticleTypes.BubbleBurst:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(20, 40);

					// Angle
					Angle = Utility.GetRandomFloat(_angleDown - 3, _angleDown + 3);

					// Speed
					Speed = Utility.GetRandomFloat(1f, 2f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.8f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 2.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("BubbleBurstParticle");

					break;

				case ParticleTypes.BubbleSplash:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(20, 40);

					// Angle
					Angle = Utility.GetRandomFloat(_angleDown - 0.5f, _angleDown + 0.5f);

					// Speed
					Speed = Utility.GetRandomFloat(0.5f, 1f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 2.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("BubbleBurstParticle");

					break;

				// Wind particles recompute their motion from Angle every update, so they skip
				// SetAxisSpeed. SpeedX and SpeedY stay unused.
				case ParticleTypes.AirParticle1:
					// Movement Type
					MovementType = ParticleMovementTypes.Wind;

					// Angle
					Angle = Utility.GetRandomFloat(0.0f, Utility.TWOPI);

					// Speed
					Speed = Utility.GetRandomFloat(0.3f, 0.6f);

					// Angle Change Speed
					AngleChangeSpeed = Utility.GetRandomFloat(0.005f, 0.02f);

					// Life
					Life = Utility.GetRandomInt(200, 400);

					// Fade Out
					Opacity = 0.0f;
					OpacityMax = Utility.GetRandomFloat(0.3f, 0.5f);
					FadeOutLifeTrigger = 50;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;
					FadeInRate = 0.02f;

					// Animation
					SetAnimation("AirParticle1");

					break;

				case ParticleTypes.AirParticle2:
					// Movement Type
					MovementType = ParticleMovementTypes.Wind;

					// Angle
					Angle = Utility.GetRandomFloat(0.0f, Utility.TWOPI);

					// Speed
					Speed = Utility.GetRandomFloat(0.3f, 0.6f);

					// Angle Change Speed
					AngleChangeSpeed = Utility.GetRandomFloat(0.005f, 0.02f);

					// Life
					Life = Utility.GetRandomInt(200, 400);

					// Fade Out
					Opacity = 0.0f;
					OpacityMax = 0.8f;
					FadeOutLifeTrigger = 50;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;
					FadeInRate = 0.02f;

					// Animation
					SetAnimation("AirParticle2");

					break;

				case ParticleTypes.AirParticle3:
					// Movement Type
					MovementType = ParticleMovementTypes.Wind;

					// Angle
					Angle = Utility.GetRandomFloat(0.0f, Utility.TWOPI);

					// Speed
					Speed = Utility.GetRandomFloat(0.3f, 0.6f);

					// Angle Change Speed
					AngleChangeSpeed = Utility.GetRandomFloat(0.005f, 0.02f);

					// Life
					Life = Utility.GetRandomInt(200, 400);

					// Fade Out
					Opacity = 0.0f;
					OpacityMax = Utility.GetRandomFloat(0.3f, 0.5f);
					FadeOutLifeTrigger = 50;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;
					FadeInRate = 0.02f;

					// Animation
					SetAnimation("AirParticle3");

					break;

				case ParticleTypes.AirParticle4:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Angle
					Angle = 0.0f;

					// Speed
					Speed = Utility.GetRandomFloat(0.1f, 0.5f);

					// Life
					Life = Utility.GetRandomInt(800, 1200);

					// Fade Out
					Opacity = 0.0f;
					// Fade-in of 0.0005 takes 100 updates to reach 0.05. DecellerationRate 0 means
					// the Decellerate movement keeps a constant velocity.
					OpacityMax = 0.05f;
					FadeOutLifeTrigger = 100;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;
					FadeInRate = 0.0005f;

					// Other
					DecellerationRate = 0.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("AirParticle4");

					break;

				case ParticleTypes.AirParticle5:
					// Movement Type
					MovementType = ParticleMovementTypes.Flying;

					// Angle
					Angle = Utility.GetRandomFloat(0.0f, Utility.TWOPI);

					// Speed
					Speed = Utility.GetRandomFloat(1f, 2f);

					// Angle Change Speed
					AngleChangeSpeed = Utility.GetRandomFloat(-0.02f, 0.02f);

					// Life
					Life = Utility.GetRandomInt(1000, 1500);

					// Fade Out
					Opacity = 0.0f;
					OpacityMax = 0.8f;
					FadeOutLifeTrigger = 100;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;
					FadeInRate = 0.01f;

					// Animation
					SetAnimation("AirParticle5");

					break;

				case ParticleTypes.Heart:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Life
					Life = Utility.GetRandomInt(35, 65);

					// Angle
					Angle = float.Parse(parameter);

					// Speed
					Speed = 3f;

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 0.0f;

					// Special
					DecellerationRate = 0.9f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("HeartParticle");

					break;

				case ParticleTypes.Gem:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = 50;

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp - 0.5f, _angleUp + 0.5f);

					// Speed
					Speed = Utility.GetRandomFloat(2.5f, 4f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"GemParticle{Utility.GetRandomInt(1, 4).ToString()}");

					break;

				case ParticleTypes.BulletRicochetFloorLeft:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(10, 25);

					// Angle
					Angle = _angleUp - Utility.GetRandomFloat(1.1f, 1.3f);

					// Speed
					Speed = Utility.GetRandomFloat(5f, 7f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 10;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"RicochetParticle{Utility.GetRandomInt(1, 4)}");

					break;

				case ParticleTypes.BulletRicochetFloorRight:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(10, 25);

					// Angle
					Angle = _angleUp + Utility.GetRandomFloat(1.1f, 1.3f);

					// Speed
					Speed = Utility.GetRandomFloat(5f, 7f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 10;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"RicochetParticle{Utility.GetRandomInt(1, 4)}");

					break;

				case ParticleTypes.BulletRicochetCeilingLeft:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(10, 25);

					// Angle
					Angle = _angleDown + Utility.GetRandomFloat(1.1f, 1.3f);

					// Speed
					Speed = Utility.GetRandomFloat(5f, 7f);

					// Fade Out
					OpacityMax = 1.0f; 
					FadeOutLifeTrigger = 10;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"RicochetParticle{Utility.GetRandomInt(1, 4)}");

					break;

				case ParticleTypes.BulletRicochetCeilingRight:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(10, 25);

					// Angle
					Angle = _angleDown - Utility.GetRandomFloat(1.1f, 1.3f);

					// Speed
					Speed = Utility.GetRandomFloat(5f, 7f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 10;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"RicochetParticle{Utility.GetRandomInt(1, 4)}");

					break;

				case ParticleTypes.BulletHitLeft:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(8, 15);

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp + 0.3f, _angleDown - 0.3f);

					// Speed
					Speed = Utility.GetRandomFloat(2f, 4f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 5;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation(parameter);

					break;

				case ParticleTypes.BulletHitRight:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(8, 15);

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp + 0.3f, _angleDown - 0.3f);
					// Adding π mirrors the same spread to point leftward.
					Angle += (float)Math.PI;

					// Speed
					Speed = Utility.GetRandomFloat(2f, 4f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 5;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation(parameter);

					break;

				case ParticleTypes.BulletHitDown:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(8, 15);

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp - 0.3f, _angleUp + 0.3f);

					// Speed
					Speed = Utility.GetRandomFloat(2f, 4f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 5;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation(parameter);

					break;

				case ParticleTypes.BulletHitCeiling:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(8, 15);

					// Angle
					Angle = Utility.GetRandomFloat(_angleDown - 1.5f, _angleDown + 1.5f);

					// Speed
					Speed = Utility.GetRandomFloat(0.0f, 2f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 5;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation(parameter);

					break;

				case ParticleTypes.FlameTrail:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(6, 11);

					// Angle
					Angle = _angleUp + Utility.HALFPI;

					// Speed
					Speed = 0.0f;

					// Fade Out
					OpacityMax = 0.8f;
					FadeOutLifeTrigger = 5;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = Utility.GetRandomFloat(0.2f, 0.8f);

					// Special
					DecellerationRate = Utility.GetRandomFloat(0.8f, 0.9f);

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("FlameTrailParticle");

					break;

				case ParticleTypes.ExplosionLarge:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = 18;

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = 0.0f;

					// Fade Out
					OpacityMax = 1f;
					// Fade starts only 2 updates before death. The rate of -OpacityMax/2 removes
					// the whole opacity in those 2 steps.
					FadeOutLifeTrigger = 2;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = Utility.GetRandomFloat(0f, 0.5f);

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("ExplosionLargeParticle");

					break;

				case ParticleTypes.ExplosionSmall:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = 18;

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = 0.0f;

					// Fade Out
					OpacityMax = Utility.GetRandomFloat(0.5f, 0.8f);
					FadeOutLifeTrigger = 2;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = Utility.GetRandomFloat(0f, 0.5f);

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("ExplosionSmallParticle");

					break;

				case ParticleTypes.ProjectileHitLeft:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(8, 15);

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp + 0.3f, _angleDown - 0.3f);

					// Speed
					Speed = Utility.GetRandomFloat(1f, 1.5f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 5;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("BulletHitParticle1");

					break;

				case ParticleTypes.ProjectileHitRight:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(8, 15);

					// Angle
					Angle = Utility.GetRandomFloat(_angleUp + 0.3f, _angleDown - 0.3f);
					Angle += (float)Math.PI;

					// Speed
					Speed = Utility.GetRandomFloat(1f, 1.5f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = 5;
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3.0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("BulletHitParticle1");

					break;

				case ParticleTypes.BaddieSpark1:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(40, 60);

					// Angle
					Angle = _angleDown;

					// Speed
					Speed = 0;

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.6f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = Utility.GetRandomFloat(0.1f, 0.3f);

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"BaddieSparkParticle{Utility.GetRandomInt(1, 3).ToString()}");

					break;

				case ParticleTypes.BaddieSpark2:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(40, 60);

					// Angle
					Angle = Utility.GetRandomFloat(0f, Utility.TWOPI);

					// Speed
					Speed = 1;

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.6f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = Utility.GetRandomFloat(0.1f, 0.3f);

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"BaddieSparkParticle{parameter.ToString()}");

					break;

				case ParticleTypes.PickupSpark:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(50, 80);

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = Utility.GetRandomFloat(0.9f, 1.6f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 0.5f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("PickupSpark");

					break;

				case ParticleTypes.DeathParticle:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Life
					Life = Utility.GetRandomInt(20, 30);

					// Angle
					Angle = Utility.GetRandomAngle();

					// Speed
					Speed = Utility.GetRandomFloat(3f, 4f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("BulletHitParticle1");

					break;

				case ParticleTypes.DeathJellyFish:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(30, 40);

					// Angle
					Angle = Utility.GetRandomAngle();

					// Speed
					Speed = Utility.GetRandomFloat(1f, 2f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"DeathJellyFish{parameter}");

					break;

				case ParticleTypes.DeathJellyFishHead:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(30, 40);

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = Utility.GetRandomFloat(4f, 5f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 4f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"DeathJellyFishHead{parameter}");

					break;

				case ParticleTypes.DeathSpinner:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Life
					Life = Utility.GetRandomInt(20, 30);

					// Angle
					Angle = Utility.GetRandomAngle();

					// Speed
					Speed = Utility.GetRandomFloat(4f, 5f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"DeathSpinner{parameter}");

					break;

				case ParticleTypes.DeathSpark:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(20, 40);

					// Angle
					Angle = Utility.GetRandomAngle();

					// Speed
					Speed = Utility.GetRandomFloat(1f, 5f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"BaddieSparkParticle{Utility.GetRandomInt(1, 3)}");

					break;

				case ParticleTypes.DeathBlob:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Decelleration Rate
					DecellerationRate = 0.985f;

					// Life
					Life = Utility.GetRandomInt(100, 150);

					// Angle
					Angle = float.Parse(parameter);

					// Speed
					Speed = Utility.GetRandomFloat(0.3f, 0.8f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.4f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("BubbleBurstParticle");

					break;

				// Same motion model as DeathBlob: velocity multiplied by 0.985 each update. For
				// example, a speed of 2 drops to about 1.72 after 10 updates.
				case ParticleTypes.DeathBlob2:	// Exactly the same as DeathBlob1 except for animation and slightly different timings / speeds
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Decelleration Rate
					DecellerationRate = 0.985f;

					// Life
					Life = Utility.GetRandomInt(30, 50);

					// Angle
					Angle = float.Parse(parameter);

					// Speed
					Speed = Utility.GetRandomFloat(1, 3f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.4f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("DeathBlob");

					break;

				case ParticleTypes.DeathGhost:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Decelleration Rate
					DecellerationRate = 0.985f;

					// Life
					Life = Utility.GetRandomInt(30, 50);

					// Angle
					Angle = float.Parse(parameter);

					// Speed
					Speed = Utility.GetRandomFloat(0.5f, 2f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.4f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation($"DeathGhost{Utility.GetRandomInt(1, 4)}");

					break;

				case ParticleTypes.DeathGhostEyes:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = Utility.GetRandomInt(50, 60);

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = Utility.GetRandomFloat(2f, 3f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.4f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 3f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("DeathGhostEyes");

					break;

				case ParticleTypes.ArrowTrail:
					// Movement Type
					MovementType = ParticleMovementTypes.Manual;

					// Life
					Life = Utility.GetRandomInt(10, 20);

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = 0;

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.8f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("ArrowTrail");

					break;

				case ParticleTypes.GuardianDeath:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Life
					Life = Utility.GetRandomInt(50, 80);

					// Angle
					Angle = Utility.GetRandomBool() ? Utility.GetRandomFloat(_angleLeft - 0.2f, _angleLeft + 0.2f) : Utility.GetRandomFloat(_angleRight - 0.2f, _angleRight + 0.2f);

					// Speed
					Speed = Utility.GetRandomFloat(0.5f, 8f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.2f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Decelleration
					DecellerationRate = 0.99f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("GuardianDeath");

					break;

				case ParticleTypes.Locked:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Life
					Life = 50;

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = 1f;

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.75f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 1f;

					// Decelleration
					DecellerationRate = 0.97f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("Locked");

					break;

				case ParticleTypes.LogoBubbles1:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = 300;

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = Utility.GetRandomFloat(0.25f, 0.5f);

					// Fade Out
					OpacityMax = 1.0f;
					// A rate of 0 disables fade-out entirely. The particle stays at full opacity
					// until Life runs out.
					FadeOutLifeTrigger = 0;
					FadeOutRate = 0;

					// Weight
					Weight = Utility.GetRandomFloat(0.075f, 0.2f);

					// Decelleration
					DecellerationRate = 0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("LogoBubbles1");

					break;

				case ParticleTypes.LogoBubbles2:
					// Movement Type
					MovementType = ParticleMovementTypes.Wind;

					// Life
					Life = 250;

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = Utility.GetRandomFloat(0.2f, 0.4f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = 0;
					FadeOutRate = 0;

					// Weight
					Weight = 0f;

					// Decelleration
					DecellerationRate = 0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("LogoBubbles2");

					break;

				case ParticleTypes.LogoBubbles3:
					// Movement Type
					MovementType = ParticleMovementTypes.Wind;

					// Life
					Life = 250;

					// Angle
					Angle = _angleDown;

					// Speed
					Speed = Utility.GetRandomFloat(0.2f, 0.4f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = 0;
					FadeOutRate = 0;

					// Weight
					Weight = 0f;

					// Decelleration
					DecellerationRate = 0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("LogoBubbles3");

					break;

				case ParticleTypes.Escape:
					// Movement Type
					MovementType = ParticleMovementTypes.Gravity;

					// Life
					Life = 100;

					// Angle
					Angle = _angleUp;

					// Speed
					Speed = Utility.GetRandomFloat(0.2f, 0.4f);

					// Fade Out
					OpacityMax = 1f;
					FadeOutLifeTrigger = (int)(Life * 0.75f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 0f;

					// Decelleration
					DecellerationRate = 0f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("EscapeArrows");

					break;

				case ParticleTypes.Lightning:
					// Movement Type
					MovementType = ParticleMovementTypes.Decellerate;

					// Life
					Life = Utility.GetRandomInt(35, 65);

					// Angle
					Angle = float.Parse(parameter);

					// Speed
					Speed = Utility.GetRandomFloat(3f, 6f);

					// Fade Out
					OpacityMax = 1.0f;
					FadeOutLifeTrigger = (int)(Life * 0.25f);
					FadeOutRate = -OpacityMax / FadeOutLifeTrigger;

					// Weight
					Weight = 0f;

					// Special
					DecellerationRate = 0.92f;

					// Set axis speed, etc
					SetAxisSpeed();

					// Animation
					SetAnimation("LightningParticle");

					break;
			}
		}

		/// <summary>
		/// Process movement - gravity
		/// </summary>
		private void ProcessMovement_Gravity()
		{
			// Update horizontal speed
			SpeedX *= 0.98f;

			// Update vertical speed
			SpeedY += Weight / 20f;

			// Move at this speed
			Position = new Vector2(Position.X + SpeedX, Position.Y + SpeedY);
		}

		/// <summary>
		/// Process movement - wind
		/// </summary>
		private void ProcessMovement_Wind()
		{
			// Subtly adjust angle
			if (Angle > WindAngle)
				Angle -= AngleChangeSpeed;
			else
				Angle += AngleChangeSpeed;
			// Wraps the angle back into 0..2π. A negative angle becomes 2π minus its size, which
			// is the same as adding 2π. The start angles of LogoBubbles2 and LogoBubbles3 lie
			// outside this range, and this wrap brings them in.
			if (Angle < 0)
				Angle = Utility.TWOPI - Math.Abs(Angle);
			if (Angle > Utility.TWOPI)
				Angle -= Utility.TWOPI;

			// Calculate speed with current angle
			Vector2 moveSpeed = new((float)Math.Cos(Angle) * Speed, (float)Math.Sin(Angle) * Speed);

			// Move at this speed
			Position = new Vector2(Position.X + moveSpeed.X, Position.Y + moveSpeed.Y);
		}

		/// <summary>
		/// Process movement - flying
		/// </summary>
		private void ProcessMovement_Flying()
		{
			// Subtly adjust angle
			if (Utility.GetRandomInt(0, 20) == 0)
            {
				// Cause adjustment now
				if (AngleChangeSpeed > 0)
					AngleChangeSpeed = Utility.GetRandomFloat(-0.03f, -0.01f);
				else
					AngleChangeSpeed = Utility.GetRandomFloat(0.01f, 0.03f);
            }
			Angle += AngleChangeSpeed;
			if (Angle < 0)
				Angle = Utility.TWOPI - Math.Abs(Angle);
			if (Angle > Utility.TWOPI)
				Angle -= Utility.TWOPI;

			// Calculate speed with current angle
			Vector2 moveSpeed = new((float)Math.Cos(Angle) * Speed, (float)Math.Sin(Angle) * Speed);

			// Move at this speed
			Position = new Vector2(Position.X + moveSpeed.X, Position.Y + moveSpeed.Y);
		}

		/// <summary>
		/// Process movement - decellerate
		/// </summary>
		private void ProcessMovement_Decellerate()
		{
			// Adjust decelleration
			if (DecellerationRate != 0f)
            {
				// Decellerate
				SpeedX *= DecellerationRate;
				SpeedY *= DecellerationRate;
			}

			// Move at this speed
			Position = new Vector2(Position.X + SpeedX, Position.Y + SpeedY);
		}

		/// <summary>
		/// Set axis speed
		/// </summary>
		private void SetAxisSpeed()
		{
			// Splits the scalar speed along Angle. For example, up (-π/2) at speed 2 gives SpeedX
			// 0 and SpeedY -2, moving upward on screen.
			SpeedX = (float)Math.Cos(Angle) * Speed;
			SpeedY = (float)Math.Sin(Angle) * Speed;
		}
	}
}
