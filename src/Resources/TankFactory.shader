Shader "Ember/TankFactory" {}
