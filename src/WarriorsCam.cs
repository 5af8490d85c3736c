/*
 * Tints the scene's ambient light for this camera alone by changing it just before the camera
 * renders and restoring it just after.
 */
using UnityEngine;

public class WarriorsCam : MonoBehaviour {
	 public ESide	Side;
     public Color   BestColor;

	 protected Game m_game;
     protected Color m_colorAmbient;
     protected Color m_colorDirectional;
     protected Light m_lightDirectional;

     void Start() {
         var gameObjectGame = GameObject.Find("Game");
         m_game = gameObjectGame.GetComponent<Game>();

         var gameObjectDirectionalLight = GameObject.Find("Directional Light");
         m_lightDirectional    = gameObjectDirectionalLight.GetComponent<Light>();
     }

     public void OnPreRender() {
         var battle = m_game.StageManager.StageCurrent as Battle;
         // Ambient moves towards BestColor by half the effectiveness: the 0.5 used outside a
         // battle gives 0.25, and an effectiveness of 1 gives 0.5.
         var effectiveness = (battle != null) ? battle.GetCombatEffectiveness(Side, false) : (FixedPoint)0.5f;

         m_colorAmbient = RenderSettings.ambientLight;
         RenderSettings.ambientLight = Color.Lerp(m_colorAmbient, BestColor, (effectiveness * (FixedPoint)0.5f).ToFloat());
     }

     public void OnPostRender() {
         RenderSettings.ambientLight = m_colorAmbient;
     }
}
