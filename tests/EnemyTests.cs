/*
 * Checks the plush's effect on enemies. In range, an enemy's agent is stopped at speed 0, its Body
 * child is rescaled and its transform turns each frame. All of this is undone when the enemy
 * leaves range, on pause or on destroy. Dogs are deafened instead of stopped, EnemyDance turns the
 * effect off and EnemyFilter narrows it.
 */
using UnityEngine;
using VelreNia.Example;
using Xunit;

namespace VelreNia.Tests
{
    public class EnemyTests
    {
        class SpiderAI : EnemyAI { }

        [Fact]
        public void AnEnemyInRangeIsFrozenSpunAndBouncedThenReleased()
        {
            Harness.Load();
            EnemyAI enemy = Scene.Enemy<EnemyAI>("Crawler", new Vector3(5, 0, 0));
            Transform body = enemy.transform.Find("Body");
            PlushBehaviour plush = Harness.Plush();

            Harness.Use(plush, 5);
            Assert.Equal(0f, enemy.agent.speed);
            Assert.True(enemy.agent.isStopped);
            Assert.NotEqual(Vector3.one, body.localScale);
            Quaternion before = enemy.transform.rotation;
            FrameLoop.Step();
            Quaternion turn = enemy.transform.rotation * Quaternion.Inverse(before);
            // One frame's turn must be a yaw of 392.727/30, about 13.09 degrees. A rotation about
            // the up axis has zero x and z, so comparing y and w is enough.
            Quaternion expected = Quaternion.AngleAxis(392.727f / 30f, Vector3.up);
            Assert.Equal(expected.y, turn.y, 4);
            Assert.Equal(expected.w, turn.w, 4);

            // At 40 units the enemy is out of range; within seven frames its speed of 3.5, its
            // agent and its Body scale must be back.
            enemy.transform.position = new Vector3(40, 0, 0);
            FrameLoop.Run(7);
            Assert.Equal(3.5f, enemy.agent.speed);
            Assert.False(enemy.agent.isStopped);
            Assert.Equal(Vector3.one, body.localScale);
        }

        [Fact]
        public void FrozenEnemiesAreReleasedOnPauseOrDestroyAndDestroyedOnesDropped()
        {
            Harness.Load();
            EnemyAI kept = Scene.Enemy<EnemyAI>("Crawler", new Vector3(5, 0, 0));
            EnemyAI destroyed = Scene.Enemy<EnemyAI>("Giant", new Vector3(6, 0, 0));
            PlushBehaviour plush = Harness.Plush();
            Harness.Use(plush, 2);
            // The following frames must cope with the destroyed enemy, and pausing leaves its
            // agent untouched, with speed still 0.
            Object.Destroy(destroyed.gameObject);
            FrameLoop.Run(2);
            plush.ItemActivate(true, true);
            Assert.Equal(3.5f, kept.agent.speed);
            Assert.False(kept.agent.isStopped);
            Assert.Equal(Vector3.one, kept.transform.Find("Body").localScale);
            Assert.Equal(0f, destroyed.agent.speed);
            Harness.Use(plush, 2);
            Object.Destroy(plush.gameObject);
            Assert.False(kept.agent.isStopped);

            Harness.Load("[Enemies]", "EnemyDance = false");
            EnemyAI enemy = Scene.Enemy<EnemyAI>("Crawler", new Vector3(5, 0, 0));
            Harness.Use(Harness.Plush(), 2);
            Assert.False(enemy.agent.isStopped);
        }

        [Fact]
        public void DogsNearThePlushAreKeptDeaf()
        {
            Harness.Load();
            // This dog at 40 is deafened even though a crawler at 40 was released in the first
            // test, so deafening reaches further; the dog at 50 is not deafened.
            var near = Scene.Enemy<MouthDogAI>("Dog", new Vector3(40, 0, 0));
            var far = Scene.Enemy<MouthDogAI>("FarDog", new Vector3(50, 0, 0));
            Harness.Use(Harness.Plush(), 2);
            Assert.Equal(0.4f, near.hearNoiseCooldown);
            Assert.Equal(0f, far.hearNoiseCooldown);
            Assert.False(near.agent.isStopped);
        }

        [Fact]
        public void TheEnemyFilterMatchesNamesExactlyAndLongerEntriesAsParts()
        {
            // The entries are split on semicolons, bars and commas, trimmed and matched regardless
            // of case. SpiderAI, OX and flow catch the Bunker-named SpiderAI, Ox and
            // FlowermanBody, the last even with its enemyName set to Bracken. The short ju does
            // not match part of Juggernaut.
            Harness.Load("[Enemies]", "EnemyFilter =  SpiderAI ; OX | ju , flow ");
            EnemyAI spider = Scene.Enemy<SpiderAI>("Bunker", new Vector3(1, 0, 0));
            EnemyAI ox = Scene.Enemy<EnemyAI>("Ox", new Vector3(2, 0, 0));
            EnemyAI bracken = Scene.Enemy<EnemyAI>("FlowermanBody", new Vector3(3, 0, 0));
            bracken.enemyType.enemyName = "Bracken";
            EnemyAI juggernaut = Scene.Enemy<EnemyAI>("Juggernaut", new Vector3(4, 0, 0));
            EnemyAI giant = Scene.Enemy<EnemyAI>("Giant", new Vector3(5, 0, 0));
            Harness.Use(Harness.Plush(), 2);
            Assert.True(spider.agent.isStopped && ox.agent.isStopped && bracken.agent.isStopped);
            Assert.False(juggernaut.agent.isStopped || giant.agent.isStopped);
        }
    }
}
