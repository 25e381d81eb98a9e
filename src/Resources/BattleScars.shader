Shader "Ember/BattleScars" {}
