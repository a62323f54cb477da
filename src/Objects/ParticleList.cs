/*
 * Holds particles and drives a wind angle shared through the static Particle.WindAngle. Each
 * Update shifts that angle by a speed that gets a new random size and flips sign every few hundred
 * calls. It then updates every particle and removes the dead ones. Draw wraps all particle draws
 * in one sprite batch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using Undrium.Components;

namespace Undrium.Objects;

/// <summary>
/// A list of particles to manage.
/// </summary>
public class ParticleList : List<Particle>
{
    public ParticleList() { }

    float _globalParticleAngleChangeCounter;
    float _globalParticleAngleChangeSpeed;

    /// <summary>
    /// Updates all the particles and removes any that hit their Age Limit.
    /// </summary>
    public void Update(bool ignoreViewCheck = true)
    {
        // At zero the sign alternates: a positive speed is replaced by a new negative one, and a
        // zero or negative speed by a new positive one, each sized 0.005 to 0.01. The counter then
        // restarts at a random count between 300 and 600.
        if (_globalParticleAngleChangeCounter == 0)
        {
            if (_globalParticleAngleChangeSpeed > 0)
            {
                _globalParticleAngleChangeSpeed = Utility.GetRandomFloat(0.005f, 0.01f);
                _globalParticleAngleChangeSpeed = -_globalParticleAngleChangeSpeed;
            }
            else
                _globalParticleAngleChangeSpeed = Utility.GetRandomFloat(0.005f, 0.01f);

            _globalParticleAngleChangeCounter = Utility.GetRandomInt(300, 600);
        }
        else
            _globalParticleAngleChangeCounter--;

        Particle.WindAngle += _globalParticleAngleChangeSpeed;
        // Keeps the angle near 0 to 2π; for example -0.01 becomes 2π - 0.01.
        if (Particle.WindAngle < 0.0f)
            Particle.WindAngle = MathHelper.TwoPi - Math.Abs(Particle.WindAngle);

        if (Particle.WindAngle > MathHelper.TwoPi)
            Particle.WindAngle -= MathHelper.TwoPi;

        foreach (var particle in this)
        {
            particle.Update(ignoreViewCheck);
        }

        // Removal waits until after the loop because changing the list inside foreach would
        // invalidate the enumerator.
        RemoveAll(p => p.Dead);
    }

    public void Draw(Color colour, bool ignoreMapOffset = true)
    {
        Draw(colour, BlendState.AlphaBlend, ignoreMapOffset);
    }

    public void Draw(Color colour, BlendState blendState, bool ignoreMapOffset)
    {
        GraphicsHelper.MainSpriteBatch.Begin(SpriteSortMode.Immediate, blendState, SamplerState.PointClamp, DepthStencilState.Default, RasterizerState.CullNone, null, null);

        foreach (var particle in this)
        {
            particle.Draw(colour, ignoreMapOffset);
        }

        GraphicsHelper.MainSpriteBatch.End();
    }
}
