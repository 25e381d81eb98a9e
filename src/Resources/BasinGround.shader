Shader "Ember/BasinGround" {}
