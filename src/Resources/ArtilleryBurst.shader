Shader "Ember/ArtilleryBurst" {}
