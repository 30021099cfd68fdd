using UnityEngine;
using BepInEx.Configuration;

namespace DordaLio
{
    public static class Tuning
    {
        public static ConfigEntry<float> PrimaryDamage, PrimaryReach, AwakePrimaryDamage, AwakePrimaryReach, StraightDamage, StraightReach, StraightCooldown, AshDamage, AshRadius, AshCooldown, AshBurn,
            AwakeDuration, AwakeCooldown, WaveDamage, WaveRecharge, WaveSpeed, WallSpeed, WallMinimumAngle;
        public static void Init(ConfigFile c)
        {
            PrimaryDamage=F(c,"Chakra Blade","DamageScale",1f,.1f,10f,"Multiplier on 160/160/240/300 percent stages; flurry divides one stage's damage and proc budget between visible contacts."); PrimaryReach=F(c,"Chakra Blade","Reach",3.2f,1f,6f,"Maximum normal melee reach in metres."); AwakePrimaryDamage=F(c,"Flying Swallow","PrimaryDamageScale",1.6f,.1f,10f,"Multiplier on normal combo stage damage."); AwakePrimaryReach=F(c,"Flying Swallow","PrimaryReach",6f,2f,12f,"Extended sword reach in metres.");
            StraightDamage=F(c,"Straight Line","Damage",7f,.1f,100f,"Body damage coefficient; provisional first-pass tuning."); StraightReach=F(c,"Straight Line","Reach",9f,1f,20f,"Metres in 150 degree total aim-directed cone; terrain blocks each victim."); StraightCooldown=F(c,"Straight Line","Cooldown",6f,.1f,60f,"Seconds, native skill cooldown and item scaling.");
            AshDamage=F(c,"Burning Ash","IgnitionDamage",20f,.1f,100f,"Impact body damage coefficient. Ignition is 0.8 seconds after pressing Utility."); AshRadius=F(c,"Burning Ash","Radius",15f,1f,25f,"Three-dimensional damage and visual radius. Default diameter is 30 metres."); AshCooldown=F(c,"Burning Ash","Cooldown",12f,.1f,120f,"Seconds, normal Utility binding; equipment remains unchanged."); AshBurn=F(c,"Burning Ash","VictimBurnSeconds",3f,0f,10f,"Short native burn on enemies hit by ignition; no persistent ground fire.");
            AwakeDuration=F(c,"Flying Swallow","Duration",20f,1f,120f,"Provisional duration after activation, in seconds."); AwakeCooldown=F(c,"Flying Swallow","CooldownAfterEnd",20f,1f,180f,"Native special recharge begins after reversion, not during awakening."); WaveDamage=F(c,"Flying Swallow","WaveDamage",7.5f,.1f,100f,"Body damage coefficient per wave; one hit per victim per wave."); WaveRecharge=F(c,"Flying Swallow","WaveChargeRecharge",2.5f,.1f,30f,"Individual native secondary charge recharge interval. Six initial charges."); WaveSpeed=F(c,"Flying Swallow","WaveSpeed",55f,10f,120f,"Metres/second; full 3D camera aim, crowd piercing, blocked by world.");
            WallSpeed=F(c,"Wall Run","BaseAscentSpeed",9f,2f,25f,"Ascent speed at 7 movement speed; movement stats applied once."); WallMinimumAngle=F(c,"Wall Run","MinimumTravelAngle",-12f,-30f,0f,"Degrees above the wall's horizontal tangent. Steeper downward input releases adhesion until Jump is released.");
        }
        private static ConfigEntry<float> F(ConfigFile c,string section,string name,float value,float min,float max,string description)
        { return c.Bind(section,name,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max))); }
    }
}
