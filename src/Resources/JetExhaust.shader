Shader "Ember/JetExhaust" {}
